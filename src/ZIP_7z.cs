/*
 * Extracts an archive by running 7z.exe from the application folder and blocking until it exits.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Setup.Utilites.ZIP
{
    class ZIP_7z
    {
        public void DeCompress(string archive, string outputFolder, ProcessWindowStyle windowStyle)
        {
            // x keeps folder paths, -o takes the output folder with no space after it, and -y
            // answers yes to every prompt.
            var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.exe"),
                $"x \"{archive}\" -o\"{outputFolder}\" -y")
            {
                WindowStyle = windowStyle
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }
    }
}
