/*
 * Runs the built agent executable under mono as a separate process, each test from a fresh
 * temporary copy of the test output folder. The tests check what the agent leaves behind: its
 * config file, the certificate stores, its standard output and its log file. xUnit builds a new
 * instance for each test, so the constructor's copy and Dispose's deletion bracket every test.
 * Settings are written into the copy's config file before the agent starts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Fennovo.Service;
using Xunit;

namespace Fennovo.Tests
{
    /// <summary>
    /// Runs Fennovo.Agent.exe under Mono as its users do, from a copy of its output folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder, so tests never see each other's config or log.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ProgramTests()
        {
            Directory.CreateDirectory(_dir);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        Process Run(string argument)
        {
            // Standard output is redirected so that tests can read what the agent prints, and the
            // working directory makes relative paths resolve inside the copy.
            return Process.Start(new ProcessStartInfo("mono", "Fennovo.Agent.exe " + argument) { WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardOutput = true });
        }

        Configuration Config()
        {
            // Opens the copy's config file, not the test runner's own.
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(_dir, "Fennovo.Agent.exe.config") };
            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }

        void AddSetting(string key, string value)
        {
            var config = Config();
            config.AppSettings.Settings.Add(key, value);
            config.Save();
        }

        [Fact]
        public void InstallAddsCertificatesAndSavesAFreePort()
        {
            // Port 0 lets the OS pick a free port, and the listener keeps holding it so that
            // install has to pass over it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int held = ((IPEndPoint)listener.LocalEndpoint).Port;
            int free = CryptoServer.GetFreePorts(new List<int> { 18380, 18480 })[0];
            // The "ports" value lists the held port first, so install is expected to skip it and
            // save the second one as "port".
            AddSetting("ports", held + ", " + free);

            var install = Run("install");
            Assert.True(install.WaitForExit(30000));
            // The listener is released only after install ends, so the held port stays taken
            // throughout.
            listener.Stop();

            Assert.Equal(free.ToString(), Config().AppSettings.Settings["port"].Value);
            Assert.True(Contains(StoreName.CertificateAuthority, "ComodoCross1.cer"));
            Assert.True(Contains(StoreName.CertificateAuthority, "ComodoCross2.cer"));
            Assert.True(Contains(StoreName.Root, "AddTrustRoot.cer"));
        }

        bool Contains(StoreName name, string file)
        {
            var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var thumbprint = new X509Certificate2(Path.Combine(_dir, file)).Thumbprint;
            // The certificate counts as present when exactly one certificate in the current user's
            // store has the file's thumbprint.
            return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count == 1;
        }

        [Fact]
        public void UninstallPrintsAndEnds()
        {
            var uninstall = Run("uninstall");
            Assert.True(uninstall.WaitForExit(30000));
            Assert.Equal("uninstall", uninstall.StandardOutput.ReadToEnd().Trim());
        }

        [Theory]
        [InlineData("")]
        [InlineData("firstrun")]
        public void AgentListensLogsAndEndsOnExitRequest(string argument)
        {
            int port = CryptoServer.GetFreePorts(new List<int> { 18580, 18680 })[0];
            AddSetting("port", port.ToString());

            var agent = Run(argument);
            // The port stops showing as free once the agent listens on it.
            Client.WaitFor(() => CryptoServer.GetFreePorts(new List<int> { port }).Count == 0);
            using (var ws = Client.Connect(port))
                Assert.NotNull(Client.Call(ws, "{\"id\":1,\"method\":\"exit\"}"));
            Assert.True(agent.WaitForExit(10000));

            // Only the firstrun run is expected to print "firstrun" at the start of its output.
            Assert.Equal(argument == "firstrun", agent.StandardOutput.ReadToEnd().StartsWith("firstrun"));
            string log = File.ReadAllText(Path.Combine(_dir, "FennovoAgent.log"));
            Assert.Contains("FennovoAgent version: ", log);
            Assert.Contains("Server started on port " + port, log);
        }
    }
}
