// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which exists only on Windows.
// A shortcut is saved as a small text file that holds what InstallTool sets on it.
using System.IO;

namespace IWshRuntimeLibrary
{
    class WshShell
    {
        public IWshShortcut CreateShortcut(string path)
        {
            return new IWshShortcut(path);
        }
    }

    class IWshShortcut
    {
        private readonly string path;

        public IWshShortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }

        public string Description { get; set; }

        public string WorkingDirectory { get; set; }

        public int WindowStyle { get; set; }

        public string IconLocation { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new[]
            {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "Description=" + Description,
                "IconLocation=" + IconLocation,
                "WindowStyle=" + WindowStyle
            });
        }
    }
}
