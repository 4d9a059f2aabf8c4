/*
 * Replaces an installed MSI product with a new package, then restarts the application. Main reads
 * five positional arguments and checks the machine-wide registry to decide whether msiexec runs
 * elevated. It waits for every running Editor process to exit, uninstalls the old product by its
 * code, and installs the new MSI with the folder properties. Each msiexec call blocks until it
 * finishes, and a nonzero exit code throws, so later steps run only if earlier ones succeeded. Any
 * exception is printed and the console waits for a key.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace UpdaterLauncher
{
    class Program
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiGetProductInfo(string productCode, string property,
            [Out] StringBuilder valueBuf, ref int cchValueBuf);

        static void Main(string[] args)
        {
            // With fewer than five arguments the program exits with no output.
            if (args.Length < 5)
            {
                // Prevent from running sliently if accidentally double clicked.
                return;
            }

            try
            {
                string uninstallCode = args[0]; // Installation Code
                string msiLoc = args[1];        // MSI path
                string appLoc = args[2];        // AppPath
                string appDataFolder = args[3];
                string commonAppDataFolder = args[4];

                Console.WriteLine("AppPath: " + appLoc);
                Console.WriteLine("AppDataFolder: " + appDataFolder);
                Console.WriteLine("CommonAppDataFolder: " + commonAppDataFolder);

                // Find out if we are upgrading a per user or per machine install.
                bool perMachine = IsPerMachine(uninstallCode);

                // Make sure the application has exited. Wait until it exists to proceed.
                WaitForProcessExit("Editor");

                // Uninstall old version.
                RunMsi(string.Format("/x {0} /qb", uninstallCode), perMachine);

                // For example, an appLoc under the current user's profile gives the per-user
                // properties, and a path elsewhere gives ALLUSERS=1.
                string perUserArgs = IsInUserProfile(appLoc)
                    ? "ALLUSERS=\"\" MSIINSTALLPERUSER=1"
                    : "ALLUSERS=1";

                RunMsi($"/i \"{msiLoc}\" /qb {perUserArgs} " +
                       $"APPLICATIONFOLDER=\"{appLoc}\" " +
                       $"APP_DATA_FOLDER=\"{appDataFolder}\" " +
                       $"COMMON_APP_DATA_FOLDER=\"{commonAppDataFolder}\"", perMachine);

                // This line is reached only if both msiexec calls returned 0.
                Process.Start(Path.Combine(appLoc, "Editor.exe"));
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.ToString());
                // ReadKey keeps the console open so the printed exception can be read.
                Console.ReadKey();
            }
        }

        static void RunMsi(string args, bool elevate)
        {
            Console.WriteLine(string.Format("msiexec {0}", args));

            // The runas verb needs UseShellExecute set to true to request elevation; a null verb
            // starts msiexec normally.
            var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = args,
                UseShellExecute = true,
                Verb = elevate ? "runas" : null
            });

            proc.WaitForExit();

            // Any nonzero exit code aborts the remaining steps in Main through its catch block.
            if (proc.ExitCode != 0)
            {
                throw new Exception("MSI failed: " + proc.ExitCode);
            }
        }

        static bool IsPerMachine(string productCode)
        {
            // https://docs.microsoft.com/en-us/windows/win32/msi/singlepackagepermachineorperuser
            var rootKey = $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}";

            // The product's key is looked up only under HKLM: if it is present the install counts
            // as per-machine, and if it is absent the result is false.
            return Registry.LocalMachine.OpenSubKey(rootKey) != null;
        }

        // App cannot be uninstalled/updated while Editor.exe is in use. Be nice and wait for the
        // user to close Editor.exe and not just quit.
        static void WaitForProcessExit(string name)
        {
            // Each wait has no timeout, and the method returns at once if no matching process is
            // running.
            foreach (var p in Process.GetProcessesByName(name))
            {
                p.WaitForExit();
            }
        }

        static bool IsInUserProfile(string appPath)
        {
            // Trailing separators are trimmed so that paths with and without a final slash compare
            // alike; the prefix test ignores case.
            string full = Path.GetFullPath(appPath)
                .TrimEnd(Path.DirectorySeparatorChar);

            string userProfile = Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile)
                .TrimEnd(Path.DirectorySeparatorChar);

            return full.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase);
        }
    }
}
