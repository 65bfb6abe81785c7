/*
 * Holds the install options: auto start, target folder and desktop shortcut.
 */
namespace Setup.Utilites
{
    class InstallParameter
    {
        public bool IsAutoStart { get; set; }

        public string InstallPath { get; set; }

        public bool IsCreateDesktopShortcut { get; set; }
    }
}
