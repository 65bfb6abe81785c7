/*
 * Appends timestamped lines to a log file in the user's temp folder. A lock serializes writers in
 * this process, and any write error is swallowed, so logging never throws to the caller.
 */
using System;
using System.IO;

namespace Setup.Utilites
{
    class LogMessage
    {
        private static readonly string logPath = Path.Combine(Path.GetTempPath(), "ChillShot AI Setup.log");
        private static readonly object _lockWrite = new object();

        public static void Write(string message)
        {
            lock (_lockWrite)
            {
                try
                {
                    File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
                }
                catch (Exception) { }
            }
        }
    }
}
