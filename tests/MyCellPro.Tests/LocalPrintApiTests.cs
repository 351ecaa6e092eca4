/*
 * Covers both sides of the local print channel. The first test drives LocalTcpHttpServer over
 * HTTP. It checks the status reply, the queueing of a valid print request as a MessagePacket, and
 * the error codes for bad requests. The second test gives LocalTcpClient a prepared loopback
 * connection by reflection. It checks that a reply arriving after the timeout makes SendAsync fail
 * and leaves the client disconnected.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ServerPrintTools;
using Xunit;

namespace MyCellPro.Tests
{
    /// <summary>
    /// The local print API that the main window starts for the browser extension.
    /// </summary>
    public class LocalPrintApiTests
    {
        [Fact]
        public async Task ServesStatusAndQueuesPrintRequests()
        {
            var received = new BlockingCollection<MessagePacket>();
            // The server hands each accepted packet to received.Add. "1.2.3" is the version the
            // status reply must echo.
            var server = new LocalTcpHttpServer(9166, received.Add, "1.2.3");
            int port = 0;
            // The subscription is made before Start so the actual listening port is captured. The
            // test uses that reported port, not 9166.
            server.Http.ServerStarted += p => port = p;
            await server.Start();
            try
            {
                using (var client = new HttpClient())
                {
                    string url = $"http://127.0.0.1:{port}/";

                    var status = await client.GetAsync(url + "status");
                    Assert.Equal(HttpStatusCode.OK, status.StatusCode);
                    Assert.Contains("\"version\":\"1.2.3\"", await status.Content.ReadAsStringAsync());

                    var print = await client.PostAsync(url + "print", Json("{\"Text\":\"A-17\",\"PrintUnderline\":false}"));
                    Assert.Equal(HttpStatusCode.OK, print.StatusCode);
                    // The packet is handed on asynchronously, so the test waits up to 5000 ms for
                    // it instead of expecting it when the HTTP reply arrives.
                    Assert.True(received.TryTake(out MessagePacket packet, 5000));
                    Assert.Equal("A-17", packet.Text);
                    Assert.False(packet.PrintUnderline);

                    // A body with both Text and Base64Image set is rejected, and so is a body that
                    // is not JSON. An unknown path and a method other than POST get their own
                    // status codes.
                    var both = await client.PostAsync(url + "print", Json("{\"Text\":\"1\",\"Base64Image\":\"AAAA\"}"));
                    Assert.Equal(HttpStatusCode.BadRequest, both.StatusCode);
                    var notJson = await client.PostAsync(url + "print", Json("not json"));
                    Assert.Equal(HttpStatusCode.BadRequest, notJson.StatusCode);
                    var otherPath = await client.PostAsync(url + "other", Json("{\"Text\":\"1\"}"));
                    Assert.Equal(HttpStatusCode.NotFound, otherPath.StatusCode);
                    var otherMethod = await client.PutAsync(url + "print", Json("{\"Text\":\"1\"}"));
                    Assert.Equal(HttpStatusCode.MethodNotAllowed, otherMethod.StatusCode);
                    // None of the rejected requests may reach the callback; only the first valid
                    // print did.
                    Assert.Empty(received);
                }
            }
            finally
            {
                // The server and its queue are stopped separately, so both are stopped here.
                server.Stop();
                server.Queue.Stop();
            }
        }

        [Fact]
        public async Task PrintServerClientDropsTheConnectionWhenTheReplyIsLate()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                // The client finds the print server through a state file in Windows' Public folder,
                // which Mono does not resolve, so the test hands it the open connection.
                var client = new LocalTcpClient();
                // GetField needs the private names _client and _stream exactly. If either is
                // renamed, GetField returns null and this line throws.
                typeof(LocalTcpClient).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, tcp);
                typeof(LocalTcpClient).GetField("_stream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, tcp.GetStream());
                using (var server = await listener.AcceptTcpClientAsync())
                {
                    // 100 ms is the reply timeout that the delayed answer below must exceed.
                    var sent = client.SendAsync(new MessagePacket { Text = "A-17" }, 100);
                    var serverStream = server.GetStream();
                    // One read of up to 1256 bytes drains the request before the late reply is
                    // sent.
                    await serverStream.ReadAsync(new byte[1256], 0, 1256);
                    // Waiting 500 ms, five times the timeout, guarantees the "ok" reply arrives
                    // after SendAsync has given up.
                    await Task.Delay(500);
                    var late = Encoding.UTF8.GetBytes("ok");
                    await serverStream.WriteAsync(late, 0, late.Length);

                    Assert.False(await sent);
                    Assert.False(client.IsConnected);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Wraps a raw string as UTF-8 application/json content. Invalid JSON is passed through
        /// unchanged.
        /// </summary>
        static StringContent Json(string body) => new StringContent(body, Encoding.UTF8, "application/json");
    }
}
