/*
 * Opens a URL through Process.Start, ignoring empty input and swallowing any failure.
 */
using System;
using System.Diagnostics;

namespace Setup.Utilites
{
    class URLTool
    {
        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                Process.Start(url);
            }
            catch (Exception) { }
        }
    }
}
