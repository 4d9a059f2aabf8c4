/*
 * Runs the compiled launcher as a child process under mono and asserts on its standard output,
 * where lines from the stub programs in stubs/ show how they were called. Each test instance gets
 * a fresh temporary HOME. The upgrade theory places the app folder inside or outside HOME and
 * expects different install scope flags for each.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built UpdaterLauncher.exe under mono, with the stand-ins of stubs/ first on PATH.
public class LauncherTests
{
    static readonly string Root = Path.GetFullPath("../../../..", System.AppContext.BaseDirectory);
    /// <summary>
    /// This fresh temp directory serves as the child's HOME and holds the test MSI files.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory().FullName;

    string Run(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardInput = true };
        info.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/UpdaterLauncher.exe"));
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        info.Environment["HOME"] = home;
        using var p = Process.Start(info)!;
        // Closing stdin means any console read in the launcher gets end of stream instead of
        // blocking.
        p.StandardInput.Close();
        // Output is read fully before WaitForExit so a full pipe buffer cannot stall the child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    string AppFolder(string parent)
    {
        string app = Path.Combine(parent, "app");
        Directory.CreateDirectory(app);
        File.Copy(Path.Combine(Root, "stubs/Editor.exe"), Path.Combine(app, "Editor.exe"));
        return app;
    }

    [Theory]
    [InlineData(true, "ALLUSERS= MSIINSTALLPERUSER=1")]
    [InlineData(false, "ALLUSERS=1")]
    public void UpgradeUninstallsInstallsWithScopeAndStartsEditor(bool inHome, string scope)
    {
        string app = AppFolder(inHome ? home : Directory.CreateTempSubdirectory().FullName);
        string msi = Path.Combine(home, "new.msi");
        File.WriteAllText(msi, "");
        string output = Run("{CODE}", msi, app, "/data", "/common");
        int uninstall = output.IndexOf("[msiexec stand-in] /x {CODE} /qb");
        int install = output.IndexOf($"[msiexec stand-in] /i {msi} /qb {scope} APPLICATIONFOLDER={app} " +
                                     "APP_DATA_FOLDER=/data COMMON_APP_DATA_FOLDER=/common");
        // IndexOf returns -1 when a line is missing, so this also requires the uninstall line
        // before the install line.
        Assert.True(uninstall >= 0 && install > uninstall, output);
        Assert.Contains($"[Editor stand-in] started from {app}", output);
    }

    [Fact]
    public void FewerThanFiveArgumentsDoNothing()
    {
        Assert.Equal("", Run("{CODE}", "new.msi", "/app", "/data"));
    }

    [Fact]
    public void FailedMsiIsPrintedAndEditorNotStarted()
    {
        string app = AppFolder(home);
        // This MSI file is never created, which makes the install step fail.
        string output = Run("{CODE}", Path.Combine(home, "missing.msi"), app, "/data", "/common");
        Assert.Contains("MSI failed", output);
        Assert.DoesNotContain("Editor stand-in", output);
    }
}
