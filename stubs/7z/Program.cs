// Stand-in for the 7-Zip command line program (7z.exe), which no package registry serves.
// It hands its arguments to Debian's 7z (package p7zip-full) and returns its exit code.
using System.Diagnostics;
using System.Linq;

namespace SevenZip
{
    class Program
    {
        static int Main(string[] args)
        {
            var startInfo = new ProcessStartInfo("7z", string.Join(" ", args.Select(p => "\"" + p + "\"")))
            {
                UseShellExecute = false
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
