namespace Setup.Utilites
{
    class InstallParameter
    {
        public bool IsAutoSatrt { get; set; }

        public string InstallPath { get; set; }

        public bool IsCreateDesktopShouCut { get; set; }
    }
}
