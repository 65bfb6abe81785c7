/*
 * Checks that extraction restores an archive's files and subfolders. The test builds a small
 * folder and packs it with the system 7z. It copies the embedded extractor beside the test
 * assembly, where ZIP_7z looks for it, then extracts into a new install folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Setup.Utilites;
using Setup.Utilites.ZIP;
using Xunit;

namespace Setup.Tests
{
    public class ExtractTests
    {
        [Fact]
        public void DeCompress_ExtractsArchiveIntoInstallFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string packageFolder = Path.Combine(folder, "package");
            Directory.CreateDirectory(Path.Combine(packageFolder, "lib"));
            File.WriteAllText(Path.Combine(packageFolder, "ChillShot AI.exe"), "exe");
            File.WriteAllText(Path.Combine(packageFolder, "lib", "data.txt"), "data");
            string archive = Path.Combine(folder, "ChillShot AI.7z");
            // Running in the package folder with relative names stores the entries relative to
            // that folder, without the temp path.
            using (var process = Process.Start(new ProcessStartInfo("7z", $"a \"{archive}\" \"ChillShot AI.exe\" lib") { WorkingDirectory = packageFolder, UseShellExecute = false }))
            {
                process.WaitForExit();
            }
            // release the stand-in 7z.exe that Setup embeds, as InstallTool does
            var assembly = typeof(InstallTool).Assembly;
            // First throws if no embedded resource name ends in ".7z.exe".
            using (var resource = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().First(p => p.EndsWith(".7z.exe"))))
            using (var file = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.exe")))
            {
                resource.CopyTo(file);
            }
            // This folder is not created here, so the extraction has to create it.
            string installPath = Path.Combine(folder, "ChillShot AI");

            new ZIP_7z().DeCompress(archive, installPath, ProcessWindowStyle.Hidden);

            Assert.Equal("exe", File.ReadAllText(Path.Combine(installPath, "ChillShot AI.exe")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(installPath, "lib", "data.txt")));
        }
    }
}
