using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Setup.Utilites;
using Xunit;

namespace Setup.Tests
{
    public class UninstallTests
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ChillShot AI";
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string UrlHandlerKey = @"SOFTWARE\Classes\com.calrivio.chillshot ai.oauthredirecturl";

        [Fact]
        public void Uninstall_RemovesWhatInstallRegistered_AndNothingWhenNotInstalled()
        {
            var localMachine = WRegistry.Open(RegistryHive.LocalMachine);
            var currentUser = WRegistry.Open(RegistryHive.CurrentUser);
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

            Assert.True(File.Exists(files[1]));
            Assert.Empty(log);

            // register the folder as InstallTool does after extracting
            InstallTool.Instance.InstallParameter.InstallPath = installPath;
            InstallTool.Instance.InstallParameter.IsAutoSatrt = true;
            typeof(InstallTool).GetMethod("WriteRegistry", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(InstallTool.Instance, null);
            Assert.Equal(installPath, localMachine.OpenKey(UninstallKey).GetValue("InstallLocation"));
            Assert.NotNull(currentUser.OpenKey(RunKey).GetValue("ChillShot AI"));
            Assert.Equal("\"" + files[0] + "\" \"%1\"", currentUser.OpenKey(UrlHandlerKey + @"\shell\open\command").GetValue(""));

            UninstallTool.Instance.Uninstall(false);

            Assert.False(Directory.Exists(installPath));
            Assert.Null(localMachine.OpenKey(UninstallKey));
            Assert.Null(localMachine.OpenKey(@"SOFTWARE\ChillShot AI"));
            Assert.Null(currentUser.OpenKey(RunKey).GetValue("ChillShot AI"));
            Assert.Null(currentUser.OpenKey(UrlHandlerKey));
            Assert.Equal(100, progress);
            Assert.Contains("Deleted: " + files[0], log);
            Assert.Contains("Deleted: " + files[1], log);
        }
    }
}
