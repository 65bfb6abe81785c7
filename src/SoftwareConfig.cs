/*
 * Holds setup-wide values. One lazily created instance gives the default install folder under
 * Program Files, and static members read the running assembly for whether the package archive is
 * embedded, its file path and its version.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Setup.Utilites
{
    internal class SoftwareConfig
    {
        private static SoftwareConfig _instance;

        private SoftwareConfig()
        {
        }

        public static SoftwareConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Double-checked lock: the outer test skips locking once the instance exists,
                    // and the inner test stops two first callers from both creating one. _lockInit
                    // is set during type initialization, before this getter can run.
                    lock (_lockInit)
                    {
                        if (_instance == null)
                        {
                            _instance = new SoftwareConfig();
                        }
                    }
                }
                return _instance;
            }
        }

        public string DefaultInstallPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ChillShot AI");

        /// <summary>
        /// Counts as offline when any embedded resource name ends with this suffix, compared
        /// case-sensitively.
        /// </summary>
        public static bool IsOfflineSetup => Assembly.GetExecutingAssembly().GetManifestResourceNames().Any(p => p.EndsWith(".chillshot ai.7z"));

        public static string StartupPath => Assembly.GetExecutingAssembly().Location;

        public static string GAVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        private static readonly object _lockInit = new object();
    }
}
