/*
 * Tests the downloader against a local HTTP server that serves one fixed random 1 MiB package at a
 * single path and 404 for anything else. xUnit builds a new instance for each test, so each test
 * gets its own port, server thread and GUID-named folder. The server loop runs on a pool thread
 * until Dispose closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Setup.Utilites;
using Xunit;

namespace Setup.Tests
{
    public class DownloadTests : IDisposable
    {
        private readonly byte[] package = new byte[1024 * 1024];
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Install");
        private readonly string baseUrl;

        public DownloadTests()
        {
            // Seed 7 makes the package bytes the same on every run.
            new Random(7).NextBytes(package);
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for HttpListener to claim.
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            baseUrl = $"http://127.0.0.1:{((IPEndPoint)tcpListener.LocalEndpoint).Port}/";
            tcpListener.Stop();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(() => Serve());
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is closed, and that ends the loop.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    // LocalPath is unescaped, so a request that sends the space as %20 still
                    // matches here.
                    if (context.Request.Url.LocalPath == "/ChillShot AI.7z")
                    {
                        context.Response.ContentLength64 = package.Length;
                        context.Response.OutputStream.Write(package, 0, package.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public void DownloadFile_SavesServedFile_AndFailsOnMissingFile()
        {
            string path = Path.Combine(folder, "ChillShot AI.7z");
            double lastPercent = -1;

            bool isSuccess = new DownloadManager().DownloadFile(baseUrl + "ChillShot AI.7z", path, (percent, received, speed, speedText) =>
            {
                Assert.True(percent >= lastPercent && percent <= 100);
                lastPercent = percent;
            });

            Assert.True(isSuccess);
            // Exactly 100, because received equals the declared length: 1,048,576 * 100.0 /
            // 1,048,576.
            Assert.Equal(100, lastPercent);
            Assert.Equal(package, File.ReadAllBytes(path));
            // The 404 surfaces as a WebException, which DownloadFile turns into false; a null
            // progress callback is allowed.
            Assert.False(new DownloadManager().DownloadFile(baseUrl + "missing.7z", Path.Combine(folder, "missing.7z"), null));
        }

        [Fact]
        public void DownloadFile_StopsWhenCancelled()
        {
            var downloadManager = new DownloadManager();
            long lastReceived = 0;

            bool isSuccess = downloadManager.DownloadFile(baseUrl + "ChillShot AI.7z", Path.Combine(folder, "ChillShot AI.7z"), (percent, received, speed, speedText) =>
            {
                lastReceived = received;
                // Cancelling in the first callback stops the loop before the next read, so at most
                // one 80 KiB chunk of the 1 MiB arrives.
                downloadManager.Cancel();
            });

            Assert.False(isSuccess);
            Assert.True(lastReceived < package.Length);
        }
    }
}
