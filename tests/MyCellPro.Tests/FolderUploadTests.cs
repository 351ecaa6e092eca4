/*
 * Runs a FolderWatcher against a local HttpListener. The test checks that a file in the watched
 * folder is posted to the configured path as a multipart field named image. The file is removed
 * after a 200 answer. After a 500 answer it stays and is posted again on a later pass. Each case
 * uses a fresh temp folder and a loopback port, and cancels the watcher through
 * control.tokenSource before stopping the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace MyCellPro.Tests
{
    /// <summary>
    /// The upload of the screenshots folder that the main window starts after login.
    /// </summary>
    public class FolderUploadTests
    {
        /// <summary>
        /// Each case pairs the server's answer with whether the file should remain: 200 means
        /// deleted, 500 means kept.
        /// </summary>
        [Theory]
        [InlineData(200, false)]
        [InlineData(500, true)]
        public async Task FileIsDeletedOnlyAfterServerAcceptsIt(int answer, bool fileKept)
        {
            string folder = Path.Combine(Path.GetTempPath(), "upload-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "screen.png");
            System.IO.File.WriteAllBytes(file, new byte[] { 1, 2, 3 });

            int port = FreePort();
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            // A 100 ms check interval makes the retry after a failed answer arrive quickly.
            var control = new FolderWatcher.FolderWatchControlStruct
            {
                folderPath = folder,
                serverUrl = $"http://127.0.0.1:{port}/api/images",
                checkInterval = TimeSpan.FromMilliseconds(100),
            };
            var run = new FolderWatcher(control).RunAsync();
            try
            {
                var context = await http.GetContextAsync();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Assert.Equal("/api/images", context.Request.Url.AbsolutePath);
                // The body is read as text, so these checks only require the field name and file
                // name to appear somewhere in it.
                Assert.Contains("name=image", body);
                Assert.Contains("screen.png", body);
                context.Response.StatusCode = answer;
                context.Response.Close();
                if (fileKept)
                {
                    // Kept after the failed answer, the file is sent again on the next pass.
                    var retry = await http.GetContextAsync();
                    retry.Response.StatusCode = answer;
                    retry.Response.Close();
                }
                else
                    for (int i = 0; i < 50 && System.IO.File.Exists(file); i++) await Task.Delay(100);
                Assert.Equal(fileKept, System.IO.File.Exists(file));
            }
            finally
            {
                // Cancelling comes before awaiting run, because the watcher's loop keeps going
                // until cancelled. The folder is deleted only after the watcher has stopped.
                control.tokenSource.Cancel();
                await run;
                http.Stop();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port. The port is read and released so
        /// that HttpListener can take it.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
