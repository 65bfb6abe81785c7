/*
 * Tests removal against real registry keys and processes. One test registers a folder through the
 * install tool's private registry writer, runs the uninstaller, and checks that the keys, the
 * folder and only the matching process are gone. The other test checks the install tool's
 * running-program check the same way. Private methods are reached by reflection using their names,
 * so renaming them breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Setup.Utilites;
using Xunit;

namespace Setup.Tests
{
    public class UninstallTests
    {
        /// <summary>
        /// Keys the install writes and the uninstall must remove: the uninstall entry, the per-user
        /// startup entry and the URL handler class.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ChillShot AI";
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string UrlHandlerKey = @"SOFTWARE\Classes\com.calrivio.chillshot ai.oauthredirecturl";

        [Fact]
        public void Uninstall_RemovesWhatInstallRegistered_AndNothingWhenNotInstalled()
        {
            var localMachine = WRegistry.Open(RegistryHive.LocalMachine);
            var currentUser = WRegistry.Open(RegistryHive.CurrentUser);
            // Clears any leftover uninstall entry so the first Uninstall finds nothing installed;
            // the null-conditional skips this when the parent key is absent.
            localMachine.OpenKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")?.DeleteSubKeyTree("ChillShot AI");
            string installPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "ChillShot AI");
            Directory.CreateDirectory(Path.Combine(installPath, "lib"));
            var files = new[] { Path.Combine(installPath, "ChillShot AI.exe"), Path.Combine(installPath, "lib", "data.txt") };
            foreach (var file in files)
            {
                File.WriteAllText(file, "");
            }
            var log = new List<string>();
            double progress = 0;
            UninstallTool.Instance.EventLog += p => log.Add(p);
            UninstallTool.Instance.EventProgress += p => progress = p;

            UninstallTool.Instance.Uninstall(false);

            // With nothing registered, the files must stay and no log line may be written.
            Assert.True(File.Exists(files[1]));
            Assert.Empty(log);

            // register the folder as InstallTool does after extracting
            InstallTool.Instance.InstallParameter.InstallPath = installPath;
            InstallTool.Instance.InstallParameter.IsAutoStart = true;
            // The checks below expect InstallLocation to equal the path set above and a startup
            // entry to exist after WriteRegistry runs.
            typeof(InstallTool).GetMethod("WriteRegistry", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(InstallTool.Instance, null);
            Assert.Equal(installPath, localMachine.OpenKey(UninstallKey).GetValue("InstallLocation"));
            Assert.NotNull(currentUser.OpenKey(RunKey).GetValue("ChillShot AI"));
            // The handler command quotes the program path and passes the URL as "%1".
            Assert.Equal("\"" + files[0] + "\" \"%1\"", currentUser.OpenKey(UrlHandlerKey + @"\shell\open\command").GetValue(""));
            var running = StartInstalledAndUnrelated(installPath);

            UninstallTool.Instance.Uninstall(false);

            // The copy in the install folder must end within 5 s, while the program of the same
            // name elsewhere keeps running and is then killed by hand.
            Assert.True(running[0].WaitForExit(5000));
            Assert.False(running[1].HasExited);
            running[1].Kill();

            Assert.False(Directory.Exists(installPath));
            Assert.Null(localMachine.OpenKey(UninstallKey));
            Assert.Null(localMachine.OpenKey(@"SOFTWARE\ChillShot AI"));
            Assert.Null(currentUser.OpenKey(RunKey).GetValue("ChillShot AI"));
            Assert.Null(currentUser.OpenKey(UrlHandlerKey));
            // Progress must end at exactly 100, and each deleted file must be logged as "Deleted:
            // " followed by its path.
            Assert.Equal(100, progress);
            Assert.Contains("Deleted: " + files[0], log);
            Assert.Contains("Deleted: " + files[1], log);
        }

        [Fact]
        public void InstallCheckRunningExe_EndsOnlyProgramsStartedFromInstallFolder()
        {
            string installPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "ChillShot AI");
            Directory.CreateDirectory(installPath);
            var running = StartInstalledAndUnrelated(installPath);
            InstallTool.Instance.InstallParameter.InstallPath = installPath;

            try
            {
                // Uses the same folder and process setup as above, without touching the registry.
                typeof(InstallTool).GetMethod("CheckRunningExe", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(InstallTool.Instance, null);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is ArgumentException)
            {
                // Mono refuses the empty search pattern of its last loop, which .NET Framework reads as no match
            }

            Assert.True(running[0].WaitForExit(5000));
            Assert.False(running[1].HasExited);
            running[1].Kill();
        }

        // a program in the install folder, and an unrelated one of the same name
        private static Process[] StartInstalledAndUnrelated(string installPath)
        {
            // A copy of the system sleep binary inside the install folder; index 0 runs from
            // there, index 1 from the system path, each for 60 seconds.
            string file = Path.Combine(installPath, "sleep.exe");
            File.Copy("/bin/sleep", file);
            return new[] { Process.Start(file, "60"), Process.Start("sleep", "60") };
        }
    }
}
