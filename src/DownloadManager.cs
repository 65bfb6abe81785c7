/*
 * Downloads a URL to a file in 80 KiB chunks. After each chunk it reports percent, bytes received,
 * average speed and a speed label. A shared flag lets another thread stop the loop, and
 * DownLoadURL reads the source address from the application settings.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Setup.Utilites
{
    class DownloadManager
    {
        /// <summary>
        /// Volatile so that a Cancel call from another thread is seen by the read loop at its next
        /// check.
        /// </summary>
        private volatile bool isCancel;

        public string DownLoadURL()
        {
            // Returns an empty string, not null, when the setting is absent.
            return ConfigurationManager.AppSettings["DownloadUrl"] ?? "";
        }

        public void Cancel()
        {
            isCancel = true;
        }

        /// <param name="progress">percent (0 - 100), bytes received, speed (bytes/s), speed text</param>
        public bool DownloadFile(string url, string path, Action<double, long, double, string> progress)
        {
            // Creates the target folder first, because FileMode.Create fails when the folder is
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                using (var response = (HttpWebResponse)WebRequest.Create(url).GetResponse())
                using (var stream = response.GetResponseStream())
                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    // ContentLength is -1 when the server sends no length; percent then stays 0,
                    // and any amount received counts as complete.
                    long total = response.ContentLength;
                    long received = 0;
                    var stopwatch = Stopwatch.StartNew();
                    byte[] buffer = new byte[80 * 1024];
                    int read;
                    while (!isCancel && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, read);
                        received += read;
                        // Average speed since the request, with a 1 ms floor so the first chunk
                        // never divides by zero. For example, 2,097,152 bytes after 1 s gives "2.0
                        // MB/s".
                        double speed = received / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
                        progress?.Invoke(total > 0 ? received * 100.0 / total : 0, received, speed, $"{speed / 1024 / 1024:0.0} MB/s");
                    }
                    // A cancel, or a body shorter than the declared length (for example 500,000 of
                    // 1,048,576 bytes), gives false.
                    return !isCancel && (total < 0 || received == total);
                }
            }
            catch (WebException ex)
            {
                // Only WebException, such as a 404, is logged and turned into false; file-system
                // errors propagate to the caller.
                LogMessage.Write("download <" + url + ">: " + ex.Message);
                return false;
            }
        }
    }
}
