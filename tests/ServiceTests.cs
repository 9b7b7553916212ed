/*
 * Covers Helper.GetMessages, and CryptoServer over a real local WebSocket connection. Client picks
 * ports, connects, makes request-and-reply calls and polls. Parallel runs are turned off for the
 * whole assembly because tests share the saved "port" setting, installed-products.json in the
 * working directory and a few fixed ports. Each CryptoServerTests instance starts its own server
 * on a port it saved just before and stops it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Fennovo.Service;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fennovo.Tests
{
    public class HelperTests
    {
        [Fact]
        public void GetMessagesListsInnerExceptions()
        {
            var exc = new InvalidOperationException("outer", new ArgumentException("inner"));
            // Each message ends its line, and the trailing newline is trimmed off.
            Assert.Equal("outer" + Environment.NewLine + "inner", Helper.GetMessages(exc));
        }
    }

    public class CryptoServerTests : IDisposable
    {
        readonly CryptoServer _server = new CryptoServer();
        /// <summary>
        /// Initialized after _server but before the constructor body, so Start reads this port.
        /// </summary>
        readonly int _port = Client.UsePort();

        public CryptoServerTests()
        {
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        [Fact]
        public void PluginMethodAnswersItsResult()
        {
            // This products file is what GetInstalledInfo reads, and the empty name passed below
            // selects every entry.
            File.WriteAllText("installed-products.json", "[{\"ProductCode\":\"{1}\",\"ProductName\":\"Test product\",\"LocalPackage\":\"a.msi\",\"Version\":\"1.0\"}]");
            var messages = new List<uint>();
            // OnMessage fires on a server thread, so the list is polled rather than read at once.
            _server.OnMessage += messages.Add;
            using (var ws = Client.Connect(_port))
            {
                var reply = Client.Call(ws, "{\"id\":7,\"method\":\"GetInstalledInfo\",\"params\":[\"\"]}");
                Assert.Equal(7, (int)reply["id"]);
                // The plugin returns a JSON string, so result holds text that has to be parsed a
                // second time.
                Assert.Equal("Test product", (string)JArray.Parse((string)reply["result"])[0]["ProductName"]);
            }
            File.Delete("installed-products.json");
            Client.WaitFor(() => messages.Count == 2);
            // The one request reports 1 when it starts and 0 when it ends.
            Assert.Equal(new uint[] { 1, 0 }, messages);
        }

        [Fact]
        public void FailedCallsAnswerAnError()
        {
            var errors = new List<Exception>();
            _server.OnError += (exc, threadId) => errors.Add(exc);
            using (var ws = Client.Connect(_port))
            {
                var reply = Client.Call(ws, "{\"id\":1,\"method\":\"NoSuchMethod\",\"params\":[]}");
                Assert.Contains("NoSuchMethod", (string)reply["error"]["Message"]);
                Assert.NotEqual(0, (int)reply["error"]["Code"]);
                // Unparsable text still gets a reply, with a null id since none could be read.
                reply = Client.Call(ws, "not json");
                Assert.Equal(JTokenType.Null, reply["id"].Type);
                Assert.NotNull(reply["error"]);
            }
            Client.WaitFor(() => errors.Count == 2);
            // The first error raised is the one for the missing method.
            Assert.IsType<MissingMethodException>(errors[0]);
        }
    }

    static class Client
    {
        /// <summary>
        /// Saves a free port as the "port" setting that CryptoServer.Start reads.
        /// </summary>
        public static int UsePort()
        {
            // Takes the first of these ports that binds now; if all of them are taken the list is
            // empty, and [0] throws.
            int port = CryptoServer.GetFreePorts(new List<int> { 18080, 18180, 18280 })[0];
            Helper.SaveAppSetting("port", port.ToString());
            return port;
        }

        public static ClientWebSocket Connect(int port)
        {
            var ws = new ClientWebSocket();
            // Waits at most five seconds for the handshake.
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(5000);
            return ws;
        }

        public static JObject Call(ClientWebSocket ws, string request)
        {
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(request)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            var buffer = new byte[65536];
            // Reads a single receive of up to 65536 bytes and parses just those bytes as the
            // reply.
            var result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }

        public static void WaitFor(Func<bool> done)
        {
            // Polls every 20 ms for up to ten seconds.
            for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; )
                Thread.Sleep(20);
            // Checks once more, so a condition still false at the deadline fails the test.
            Assert.True(done());
        }
    }
}
