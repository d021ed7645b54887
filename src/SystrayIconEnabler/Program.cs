/*
 * Makes every notification-area icon show on the taskbar by setting the IsPromoted DWORD on each
 * subkey under Control Panel\NotifyIconSettings, for the current user or, with /all, for each user
 * hive under HKEY_USERS as well. Main reads the switches in a fixed order: /? prints help,
 * /Install or /UnInstall edits a Run entry through SetAutoStart, and otherwise the window is
 * hidden before the icon settings are written. All registry writes go through the RegistryKey
 * overload of SetIsPromoted, which logs and skips per-subkey failures instead of stopping.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SystrayIconEnabler
{
    /// <summary>
    /// Holds the command-line entry point and the registry helpers it calls; there is no instance
    /// state, so each run starts fresh from its arguments.
    /// </summary>
    internal class Program
    {
        //https://www.pinvoke.net/default.aspx/user32.showwindow
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [STAThread]
        private static void Main(string[] args)
        {
            // The handle is captured before any branch but only used once the help and install
            // paths have exited.
            var Handle = Process.GetCurrentProcess().MainWindowHandle;
            // The switch checks run in priority order, so "/? /Install" prints help only, and /all
            // on its own is only reached when neither /Install nor /UnInstall is present.
            if (args.Length > 0 && args.Any(a => "/?".Equals(a))) {
                printHelp();
                Environment.Exit(0);
                return;
            }
            if (args.Length > 0 && args.Any(a => "/Install".Equals(a, StringComparison.InvariantCultureIgnoreCase)))
            {                
                // Here /all selects the machine-wide Run key instead of the per-user one rather
                // than touching other users' icons.
                bool all = args.Any(a => "/all".Equals(a, StringComparison.InvariantCultureIgnoreCase));
                SetAutoStart(true, all);
                Environment.Exit(0);
                return;
            }
            if (args.Length > 0 && args.Any(a => "/UnInstall".Equals(a, StringComparison.InvariantCultureIgnoreCase)))
            {
                bool all = args.Any(a => "/all".Equals(a, StringComparison.InvariantCultureIgnoreCase));
                SetAutoStart(false, all);
                Environment.Exit(0);
                return;
            }
            // The value 0 is SW_HIDE, so the default and /all modes run without a visible window,
            // while help and install output stays readable.
            ShowWindow(Handle, 0);
            if (args.Length > 0 && args.Any(a => "/all".Equals(a, StringComparison.InvariantCultureIgnoreCase)))
            {
                // This path writes to every user hive and ends the process, so the single-user
                // call below is not repeated.
                SetIsPromotedAllUsers(true);
                Environment.Exit(0);
                return;
            }
            SetIsPromoted(true);
        }

        private static void SetIsPromoted(bool promoted)
        {
            SetIsPromoted(Registry.CurrentUser, promoted);
        }
        private static void SetIsPromotedAllUsers(bool promoted)
        {
            // Hives named like "<SID>_Classes" hold only per-user class registrations, so they are
            // skipped and only the profile hives are visited.
            var AdditionalUsers = Registry.Users.GetSubKeyNames()
                .Where(w => !w.EndsWith("_Classes", StringComparison.InvariantCultureIgnoreCase));
            foreach (string key in AdditionalUsers)
            {
                // Each hive is opened read-only because SetIsPromoted opens the individual icon
                // subkeys writable itself.
                RegistryKey Root = Registry.Users.OpenSubKey(key);
                if (Root != null)
                {
                    SetIsPromoted(Root, promoted);
                    Root.Dispose();
                }
            }

            // HKEY_CURRENT_USER is processed last as well, so the running user is covered even
            // when its hive was not listed above.
            SetIsPromoted(Registry.CurrentUser, promoted);
        }

        private static void SetIsPromoted(RegistryKey userBaseKey, bool promoted)
        {
            var basePath = @"Control Panel\NotifyIconSettings\";
            // A missing key, as on a profile that has no NotifyIconSettings key, is logged and
            // skipped rather than treated as an error.
            RegistryKey Root = userBaseKey.OpenSubKey(basePath);
            if (Root == null)
            {
                Console.WriteLine("No NotifyIconSettings key found for " + userBaseKey.Name);
                return; //do nothing;
            }

            foreach (string SubKeyName in Root.GetSubKeyNames())
            {
                // The combined path is used only for the log line; with the trailing backslash in
                // basePath it reads as "Control Panel\NotifyIconSettings\<subkey>".
                var fullPath = Path.Combine(basePath, SubKeyName);
                Console.WriteLine("Set IsPromoted for " + fullPath);
                // Each icon subkey is written in its own try block, so one key that cannot be
                // opened or written only logs its message and the loop continues with the rest.
                try
                {
                    using (RegistryKey Key = Root.OpenSubKey(SubKeyName, true))
                    {
                        // The value is stored as a DWORD, 1 when promoted and 0 otherwise.
                        Key.SetValue("IsPromoted", promoted ? 1 : 0, RegistryValueKind.DWord);
                    }
                } catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
            }
        }

        private static void SetAutoStart(bool autoStart, bool all)
        {
            var basePath = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Both Run keys are opened writable; the HKLM one is chosen only when /all was given
            // with /Install or /UnInstall.
            RegistryKey Root = all ? Registry.LocalMachine.OpenSubKey(basePath, true) : Registry.CurrentUser.OpenSubKey(basePath, true);

            if (Root == null)
            {
                Console.WriteLine("No Run key found for " + Registry.CurrentUser.Name);
                return; //do nothing;
            }
            var current = Process.GetCurrentProcess();
            // The Run entry is keyed by the process name and points at the full path of the
            // running executable, so uninstall only removes an entry written under the same name.
            string name = current.ProcessName;
            string path = current.MainModule.FileName;
            if (autoStart)
            {
                Console.WriteLine("Set AutoStart for " + name);
                Root.SetValue(name, path, RegistryValueKind.String);
            }
            else
            {
                Console.WriteLine("Remove AutoStart for " + name);
                // Passing false makes removal of an absent entry a no-op instead of an exception.
                Root.DeleteValue(name, false);
            }         

        }

        static void printHelp()
        {
            var current = Process.GetCurrentProcess();
            var assembly = typeof(Program).Assembly;
            string name = current.ProcessName;
            // The banner text comes from the assembly's metadata attributes rather than from fixed
            // strings.
            string title = assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;
            string description = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description;
            string company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;
            string product = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            string version = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            string copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(title + " " + version);
            copyright = copyright == null ? "" : copyright;
            Console.WriteLine(copyright);
            Console.ResetColor();
            Console.WriteLine("Coded by Alex Developer for Sam Customer (" + company + ")");
            Console.ForegroundColor = ConsoleColor.DarkBlue;
            Console.WriteLine("https://www.it-service.example");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("Enables all Systray icons for the current user. (default mode)");
            Console.WriteLine("Runs silent (without a window), unless started in Console with /? (as you did apparently)");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("    " + name + ".exe [/?] | [/all] | [/install [/all]]");
            Console.WriteLine();
            Console.WriteLine("    Switches:");
            Console.WriteLine("     /?                 Prints help");
            Console.WriteLine("     /all               [OPTIONAL] Enables the icons for every User. (Elevated permissions required!)");
            Console.WriteLine("     /Install           [OPTIONAL] Registers the application for auto-start (Reg:HKCU\\RUN)");
            Console.WriteLine("     /UnInstall         [OPTIONAL] Unregisters the application for auto-start (Reg:HKCU\\RUN)");
            Console.WriteLine("     /Install /all      [OPTIONAL] Registers the application for auto-start (Reg:HKLM\\RUN)");
            Console.WriteLine("     /UnInstall /all    [OPTIONAL] Unregisters the application for auto-start (Reg:HKLM\\RUN)");
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Hint:");
            Console.WriteLine("Want to manually install it for every user? Run this command (and don´t forget to adjust the path):");
            // The printed reg command is built from this executable's own name and path as a
            // template for adding the entry to the machine-wide Run key by hand.
            Console.WriteLine(@"reg add HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run /v " + name + " /t REG_SZ /d \"" + current.MainModule.FileName);
            Console.WriteLine();
            Console.ResetColor();

        }
    }

}
