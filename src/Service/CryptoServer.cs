using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using log4net;
using log4net.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using npCryptxLib;
using WebSocketSharp;
using WebSocketSharp.Server;
using Fennovo.Service.Response;

namespace Fennovo.Service
{
    /// <summary>
    /// Local WebSocket server through which web pages call the npCryptx plugin.
    /// </summary>
    public class CryptoServer
    {
        /// <summary>
        /// threadId is the managed id of the thread that raised the event, which for request
        /// traffic is the session's server thread.
        /// </summary>
        public delegate void DOnLog(string str, int threadId);
        public delegate void DOnError(Exception exc, int threadId);
        public delegate void DOnSession(int sessionCount);
        public delegate void DOnMessage(uint messagesInHandle);

        public event DOnLog OnLog;
        public event DOnError OnError;
        public event DOnSession OnSession;
        public event DOnMessage OnMessage;

        static readonly ILog _log = LogManager.GetLogger(typeof(CryptoServer));
        /// <summary>
        /// This is the fallback list for GetFreePorts, and its first entry, 8080, is Start's port
        /// when there is no "port" setting.
        /// </summary>
        static readonly List<int> _defaultPorts = new List<int> { 8080, 8081 };
        WebSocketServer _server;
        /// <summary>
        /// Both counters change only through Interlocked, since sessions can open, close and send
        /// messages concurrently.
        /// </summary>
        int _sessionCount;
        int _messagesInHandle;

        /// <summary>
        /// log drops its messages unless this is Info or lower, because Warn &gt; Info makes it
        /// return early; with the default Warn, only errors reach the log and the events.
        /// </summary>
        public Level LogLevel { get; set; } = Level.Warn;

        /// <summary>
        /// Called on the "exit" request.
        /// </summary>
        public Action Exit { get; set; }

        public string PluginVersion
        {
            // Gives the version of the assembly that defines UtilitiesClass, in the four-part form
            // that Version.ToString writes.
            get { return typeof(UtilitiesClass).Assembly.GetName().Version.ToString(); }
        }

        public void Start()
        {
            // A missing setting falls back to 8080, and a non-numeric one makes int.Parse throw
            // before any server is created.
            int port = int.Parse(ConfigurationManager.AppSettings.Get("port") ?? _defaultPorts[0].ToString());
            var server = new WebSocketServer(IPAddress.Loopback, port, false);
            // The initializer runs for each new Session and gives it the back-reference it needs
            // to call sessionChanged and handle.
            server.AddWebSocketService<Session>("/", session => session.Server = this);
            server.Start();
            // Assigned only after Start succeeds, so a failed start leaves IsStarted false and
            // makes Stop a no-op.
            _server = server;
            log("Server started on port " + port);
        }

        public void Stop()
        {
            if (_server == null)
                return;
            _server.Stop();
            // Clearing the field makes a second Stop return early.
            _server = null;
            log("Server stopped");
        }

        public bool IsStarted()
        {
            return _server != null && _server.IsListening;
        }

        /// <summary>
        /// Those of the given ports, or of the default ports for null, that a listener can take now.
        /// </summary>
        public static List<int> GetFreePorts(List<int> possiblePorts)
        {
            var freePorts = new List<int>();
            // A null list means the defaults, 8080 and 8081.
            foreach (int port in possiblePorts ?? _defaultPorts)
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    // Binding succeeds only if nothing else holds the port; a SocketException
                    // means the port is taken, and it is skipped.
                    listener.Start();
                    freePorts.Add(port);
                }
                catch (SocketException)
                {
                }
                finally
                {
                    // The probe releases each port at once, so the result only tells what was free
                    // at the moment of the check.
                    listener.Stop();
                }
            }
            return freePorts;
        }

        /// <summary>
        /// The owner of the process as WindowsIdentity.GetCurrent().Name gives it.
        /// </summary>
        public string GetProcessOwner(Process p)
        {
            // Mono's System.Management is not implemented, so there the owner comes from /proc.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // A status line looks like "Uid:\t1000\t1000\t1000\t1000"; splitting on tabs and
                // spaces gives ["Uid:", "1000", ...], and index 1 is the real UID. First throws if
                // the file has no Uid: line.
                string uid = File.ReadLines("/proc/" + p.Id + "/status").First(l => l.StartsWith("Uid:")).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                return new WindowsIdentity(new IntPtr(int.Parse(uid))).Name;
            }
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + p.Id))
                foreach (ManagementObject process in searcher.Get())
                {
                    var owner = new string[2];
                    if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0)
                        return owner[1] + "\\" + owner[0];
                }
            return null;
        }

        void log(string str)
        {
            if (LogLevel > Level.Info)
                return;
            _log.Info(str);
            OnLog?.Invoke(str, Thread.CurrentThread.ManagedThreadId);
        }

        void error(Exception exc)
        {
            // Errors are logged and raised whatever LogLevel is.
            _log.Error(exc);
            OnError?.Invoke(exc, Thread.CurrentThread.ManagedThreadId);
        }

        void sessionChanged(int delta, string str)
        {
            // Interlocked.Add returns the new total, so opening and then closing one session
            // reports 1 and then 0.
            int count = Interlocked.Add(ref _sessionCount, delta);
            log(str + ", sessions: " + count);
            OnSession?.Invoke(count);
        }

        void handle(UtilitiesClass plugin, string data, Action<string> send)
        {
            // The in-flight count goes up before parsing and down in finally, so each message
            // raises OnMessage twice; a lone request reports 1 and then 0.
            OnMessage?.Invoke((uint)Interlocked.Increment(ref _messagesInHandle));
            // Declared outside the try so that the error reply can echo the id; when the text is
            // not valid JSON, the id stays null and the reply carries "id": null.
            JToken id = null;
            try
            {
                var request = JObject.Parse(data);
                id = request["id"];
                string method = (string)request["method"];
                log("Request " + method);
                // The exit request is answered, with a null result, before Exit runs, so the
                // client gets its reply even if Exit ends the process.
                if (method == "exit")
                {
                    send(JsonConvert.SerializeObject(new { id, result = (object)null }));
                    Exit?.Invoke();
                    return;
                }
                // GetMethod finds public methods by exact name. A null method becomes an empty
                // name, which finds nothing and ends in MissingMethodException.
                MethodInfo info = typeof(UtilitiesClass).GetMethod(method ?? string.Empty);
                if (info == null)
                    throw new MissingMethodException(typeof(UtilitiesClass).FullName, method);
                // A request without params calls the method with no arguments.
                var args = (JArray)request["params"] ?? new JArray();
                // Each declared parameter takes the JSON argument at its position, converted to
                // its type: [""] for GetInstalledInfo(string) gives one empty string. Fewer
                // arguments than parameters makes args[i] throw, and that is answered as an error;
                // extra arguments are ignored.
                object[] values = info.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                send(JsonConvert.SerializeObject(new { id, result = info.Invoke(plugin, values) }));
            }
            catch (Exception exc)
            {
                // Invoke wraps whatever the plugin method throws; unwrapping it reports the
                // plugin's own exception to the client.
                if (exc is TargetInvocationException && exc.InnerException != null)
                    exc = exc.InnerException;
                // The error reply goes out first, and then the exception is logged and raised
                // through OnError.
                send(JsonConvert.SerializeObject(new { id, error = new Error(exc) }));
                error(exc);
            }
            finally
            {
                OnMessage?.Invoke((uint)Interlocked.Decrement(ref _messagesInHandle));
            }
        }

        /// <summary>
        /// WebSocketSharp creates one Session per connection, so each connection holds its own
        /// UtilitiesClass instance.
        /// </summary>
        class Session : WebSocketBehavior
        {
            internal CryptoServer Server;
            readonly UtilitiesClass _plugin = new UtilitiesClass();

            protected override void OnOpen()
            {
                Server.sessionChanged(1, "Session opened");
            }

            protected override void OnClose(CloseEventArgs e)
            {
                Server.sessionChanged(-1, "Session closed");
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // Send is passed as the reply callback, so the answer goes back only over this
                // connection.
                Server.handle(_plugin, e.Data, Send);
            }
        }
    }
}
