/*
 * These xunit tests start the built exe as a child mono process, with HOME and MONO_REGISTRY_PATH
 * pointed at a temp folder, so each run sees only the registry folders the test itself created. A
 * test first builds keys as directories with Key. It then calls Run, which retries crashed or hung
 * runs and asserts a zero exit. Finally it reads the stored values back from values.xml through
 * Value or AssertPromoted. xunit creates a new instance for each test, so each test gets its own
 * temp folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SystrayIconEnabler.Tests
{
    // Runs the built exe under mono, as a user does, on a Mono registry in a fresh temp folder: a folder per key, values in values.xml.
    public class ProgramTests : IDisposable
    {
        private const string RunPath = "software/microsoft/windows/currentversion/run";
        /// <summary>
        /// NotifyPath ends with '/', so a subkey name can be appended directly, as in NotifyPath +
        /// "1111".
        /// </summary>
        private const string NotifyPath = "control panel/notifyiconsettings/";
        /// <summary>
        /// The folder is created when the instance is constructed, and the Guid name keeps
        /// concurrent test instances apart.
        /// </summary>
        private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// CurrentUser lives under HOME, while LocalMachine and Users live under
        /// MONO_REGISTRY_PATH; Run points both variables into temp.
        /// </summary>
        private string CurrentUser => Path.Combine(temp, ".mono/registry/CurrentUser");
        private string LocalMachine => Path.Combine(temp, "registry/LocalMachine");

        public void Dispose()
        {
            // The recursive delete also removes every key and values.xml that the exe wrote.
            Directory.Delete(temp, true);
        }

        private static string Key(string root, string path)
        {
            // CreateDirectory also creates any missing parent folders and leaves an existing
            // folder as it is, so nested paths and repeated calls both work.
            return Directory.CreateDirectory(Path.Combine(root, path)).FullName;
        }

        private static XElement Value(string key, string name)
        {
            var file = Path.Combine(key, "values.xml");
            // This returns null when the key has no values.xml or has no element with that name
            // attribute, so Assert.Null checks for an absent value either way.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements().FirstOrDefault(v => (string)v.Attribute("name") == name) : null;
        }

        private static void AssertPromoted(string key)
        {
            var value = Value(key, "IsPromoted");
            // The null-conditional makes a missing value fail as "int" versus null rather than as
            // a NullReferenceException.
            Assert.Equal("int", (string)value?.Attribute("type"));
            Assert.Equal("1", value.Value);
        }

        private string Run(params string[] args)
        {
            // The exe path is quoted because the base directory may contain spaces, but the
            // arguments are joined without quoting, so no switch may contain a space.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystrayIconEnabler.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["HOME"] = temp;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(temp, "registry");
            // Debian's Mono 6.8 now and then deadlocks (mono_thread_suspend_all_other_threads against its registry's
            // timer thread) or crashes on its way out, before the registry is saved: such a run is started again.
            for (var attempt = 1; ; attempt++)
            {
                using (var process = Process.Start(start))
                {
                    // A run that is still going after 20 seconds is killed and counts as failed.
                    var exited = process.WaitForExit(20000);
                    if (!exited)
                    {
                        process.Kill();
                    }
                    // && binds tighter than ||, so a run is retried when it timed out or exited
                    // above 128. An exit code of 134, a signal death, on attempt 1 is retried,
                    // while exit code 1 fails at once; on attempt 3 every outcome is asserted.
                    if (exited && process.ExitCode <= 128 || attempt == 3)
                    {
                        var output = process.StandardOutput.ReadToEnd();
                        // The assertion message carries both stdout and stderr, so a failure shows
                        // what the exe printed.
                        Assert.True(exited && process.ExitCode == 0, output + process.StandardError.ReadToEnd());
                        return output;
                    }
                }
            }
        }

        [Fact]
        public void HelpIsPrintedAndNothingElseIsDone()
        {
            var run = Key(CurrentUser, RunPath);
            // Passing /? together with /install checks that help wins and that no Run value gets
            // written.
            var output = Run("/install", "/?");
            Assert.Contains("SystrayIconEnabler 1.0.0.0\nCopyright © Alex Developer\nCoded by Alex Developer for Sam Customer (IT-Service)", output);
            Assert.Contains("Usage:\n    SystrayIconEnabler.exe [/?] | [/all] | [/install [/all]]", output);
            Assert.Contains("Hint:", output);
            Assert.Null(Value(run, "SystrayIconEnabler"));
        }

        [Fact]
        public void InstallRegistersTheRunningModuleForCurrentUserOrWithAllForLocalMachine()
        {
            var userRun = Key(CurrentUser, RunPath);
            var machineRun = Key(LocalMachine, RunPath);
            // The expected value is the test process's own main module, not the exe's path.
            var mainModule = Process.GetCurrentProcess().MainModule.FileName;

            Assert.Contains("Set AutoStart for SystrayIconEnabler", Run("/install"));
            Assert.Equal(mainModule, Value(userRun, "SystrayIconEnabler")?.Value);
            Assert.Null(Value(machineRun, "SystrayIconEnabler"));

            // The mixed-case switches check that parsing ignores case.
            Run("/INSTALL", "/All");
            Assert.Equal(mainModule, Value(machineRun, "SystrayIconEnabler")?.Value);
        }

        [Fact]
        public void UnInstallRemovesTheCurrentUserValueOrWithAllTheLocalMachineValue()
        {
            var userRun = Key(CurrentUser, RunPath);
            var machineRun = Key(LocalMachine, RunPath);
            Run("/install");
            Run("/install", "/all");

            Assert.Contains("Remove AutoStart for SystrayIconEnabler", Run("/uninstall"));
            Assert.Null(Value(userRun, "SystrayIconEnabler"));
            Assert.NotNull(Value(machineRun, "SystrayIconEnabler"));

            Run("/UnInstall", "/all");
            Assert.Null(Value(machineRun, "SystrayIconEnabler"));
        }

        [Fact]
        public void WithoutRunKeyInstallSaysSoAndWritesNothing()
        {
            Assert.Contains("No Run key found for HKEY_CURRENT_USER", Run("/install"));
            // Searching the whole temp tree shows that no key anywhere received a value.
            Assert.Empty(Directory.GetFiles(temp, "values.xml", SearchOption.AllDirectories));
        }

        [Fact]
        public void NoSwitchPromotesEveryIconOfTheCurrentUser()
        {
            var first = Key(CurrentUser, NotifyPath + "1111");
            var second = Key(CurrentUser, NotifyPath + "2222");

            var output = Run();
            // On Linux, Path.Combine adds a '/' after the '\'.
            Assert.Matches(@"Set IsPromoted for Control Panel\\NotifyIconSettings\\/?1111", output);
            Assert.Matches(@"Set IsPromoted for Control Panel\\NotifyIconSettings\\/?2222", output);
            AssertPromoted(first);
            AssertPromoted(second);
        }

        [Fact]
        public void NoSwitchWithoutNotifyIconSettingsSaysSo()
        {
            Assert.Contains("No NotifyIconSettings key found for HKEY_CURRENT_USER", Run());
        }

        [Fact]
        public void AllPromotesEveryUserButSkipsClassesKeysAndUsersWithoutTheKey()
        {
            var users = Path.Combine(temp, "registry/Users");
            // Each Users subfolder acts as one user's hive. The _Classes hive has the key but must
            // be skipped, and 1002 lacks the key and triggers the message.
            var user = Key(users, "s-1-5-21-1001/" + NotifyPath + "1111");
            var classes = Key(users, "s-1-5-21-1001_Classes/" + NotifyPath + "2222");
            Key(users, "s-1-5-21-1002");
            var current = Key(CurrentUser, NotifyPath + "3333");

            var output = Run("/all");
            Assert.Contains("No NotifyIconSettings key found for HKEY_USERS\\s-1-5-21-1002", output);
            AssertPromoted(user);
            AssertPromoted(current);
            Assert.Null(Value(classes, "IsPromoted"));
            // The absence of "2222" shows the classes key is not even reported, let alone
            // promoted.
            Assert.DoesNotContain("2222", output);
        }
    }
}
