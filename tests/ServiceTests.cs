using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Fennovo.Service;
using log4net.Core;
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
            Assert.Equal("outer" + Environment.NewLine + "inner", Helper.GetMessages(exc));
        }

        [Fact]
        public void SavedAppSettingIsReadBack()
        {
            Helper.SaveAppSetting("testKey", "added");
            Helper.SaveAppSetting("testKey", "changed");
            Assert.Equal("changed", ConfigurationManager.AppSettings.Get("testKey"));
        }
    }

    public class CryptoServerTests : IDisposable
    {
        readonly CryptoServer _server = new CryptoServer { LogLevel = Level.All };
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
        public void SessionsAreCountedAndLogged()
        {
            var sessions = new List<int>();
            var lines = new List<string>();
            _server.OnSession += sessions.Add;
            _server.OnLog += (str, threadId) => lines.Add(str);
            using (var ws = Client.Connect(_port))
            {
                Client.WaitFor(() => sessions.Count == 1);
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
            }
            Client.WaitFor(() => sessions.Count == 2);
            Assert.Equal(new[] { 1, 0 }, sessions);
            Assert.Contains(lines, l => l.StartsWith("Session opened"));
        }

        [Fact]
        public void PluginMethodAnswersItsResult()
        {
            File.WriteAllText("installed-products.json", "[{\"ProductCode\":\"{1}\",\"ProductName\":\"Test product\",\"LocalPackage\":\"a.msi\",\"Version\":\"1.0\"}]");
            var messages = new List<uint>();
            _server.OnMessage += messages.Add;
            using (var ws = Client.Connect(_port))
            {
                var reply = Client.Call(ws, "{\"id\":7,\"method\":\"GetInstalledInfo\",\"params\":[\"\"]}");
                Assert.Equal(7, (int)reply["id"]);
                Assert.Equal("Test product", (string)JArray.Parse((string)reply["result"])[0]["ProductName"]);
            }
            File.Delete("installed-products.json");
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
                reply = Client.Call(ws, "not json");
                Assert.Equal(JTokenType.Null, reply["id"].Type);
                Assert.NotNull(reply["error"]);
            }
            Assert.IsType<MissingMethodException>(errors[0]);
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void ExitRequestCallsExit()
        {
            bool exited = false;
            _server.Exit = () => exited = true;
            using (var ws = Client.Connect(_port))
                Assert.Equal(JTokenType.Null, Client.Call(ws, "{\"id\":2,\"method\":\"exit\"}")["result"].Type);
            Assert.True(exited);
        }

        [Fact]
        public void StopsAndStartsAgain()
        {
            _server.Stop();
            Assert.False(_server.IsStarted());
            Assert.ThrowsAny<Exception>(() => Client.Connect(_port));
            _server.Start();
            Assert.True(_server.IsStarted());
        }

        [Fact]
        public void GetFreePortsLeavesOutAHeldPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int held = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.Equal(new List<int> { _port + 1 }, CryptoServer.GetFreePorts(new List<int> { held, _port, _port + 1 }));
            listener.Stop();
        }

        [Fact]
        public void GetProcessOwnerIsTheCurrentUser()
        {
            Assert.Equal(WindowsIdentity.GetCurrent().Name, _server.GetProcessOwner(Process.GetCurrentProcess()));
        }
    }

    static class Client
    {
        /// <summary>
        /// Saves a free port as the "port" setting that CryptoServer.Start reads.
        /// </summary>
        public static int UsePort()
        {
            int port = CryptoServer.GetFreePorts(new List<int> { 18080, 18180, 18280 })[0];
            Helper.SaveAppSetting("port", port.ToString());
            return port;
        }

        public static ClientWebSocket Connect(int port)
        {
            var ws = new ClientWebSocket();
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(5000);
            return ws;
        }

        public static JObject Call(ClientWebSocket ws, string request)
        {
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(request)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            var buffer = new byte[65536];
            var result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }

        public static void WaitFor(Func<bool> done, Action pump = null)
        {
            for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; Thread.Sleep(20))
                pump?.Invoke();
            Assert.True(done());
        }
    }
}
