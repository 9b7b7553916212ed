/*
 * Drives the agent's main window through its private fields and handlers on one dedicated UI
 * thread, with a live CryptoServer behind it. A static control, created on a background thread
 * that runs Application.Run, gives every test a message loop to marshal onto. Ui blocks until the
 * marshalled function returns. Each test gets a new form started on the port its field initializer
 * saved, and Dispose stops the server, hides the tray icon and disposes the form on that thread.
 * Where the server reacts on other threads, WaitFor polls.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Fennovo.Agent;
using Fennovo.Service;
using Xunit;

namespace Fennovo.Tests
{
    /// <summary>
    /// Form1 as Program.Main starts it, on a display, on one thread with a message loop; its
    /// handlers are reached as the tray and the window call them.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// Static, so one UI thread serves every test of the class and lives until the process
        /// ends.
        /// </summary>
        static readonly Control _uiThread = StartUiThread();
        /// <summary>
        /// Field initializers run before the constructor body, so the port is saved before
        /// StartServiceApplication starts the server.
        /// </summary>
        readonly int _port = Client.UsePort();
        readonly Form1 _form;
        readonly NotifyIcon _trayIcon;
        readonly CryptoServer _serv;

        public Form1Tests()
        {
            // These are saved before the form is built, so each test starts with both turned on,
            // whatever an earlier test left.
            Helper.SaveAppSetting("showNotifications", "true");
            Helper.SaveAppSetting("logInMenu", "true");
            _form = Ui(() =>
            {
                var form = new Form1();
                form.StartServiceApplication();
                return form;
            });
            _trayIcon = Field<NotifyIcon>("_trayIcon");
            _serv = Field<CryptoServer>("_serv");
        }

        public void Dispose()
        {
            Ui(() =>
            {
                _serv.Stop();
                _trayIcon.Visible = false;
                _form.Dispose();
                return 0;
            });
        }

        static Control StartUiThread()
        {
            var control = new Control();
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // Reading Handle creates the window on this thread, and that is what makes Invoke
                // marshal calls here.
                control.Handle.ToString();
                ready.Set();
                // The message loop runs with no form, so it keeps running as forms open and close.
                Application.Run();
            }) { IsBackground = true };
            thread.Start();
            // The caller waits until the handle exists, so no Invoke comes before it.
            ready.WaitOne();
            return control;
        }

        static T Ui<T>(Func<T> func)
        {
            // Control.Invoke runs func on the UI thread and blocks until it returns; actions are
            // wrapped to return a dummy value such as 0.
            return (T)_uiThread.Invoke(func);
        }

        T Field<T>(string name)
        {
            // Reads a private instance field by name; a misspelt name makes GetField return null,
            // and the call throws here.
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        void Call(string method, params object[] args)
        {
            // Invokes the private handler on the UI thread, as the tray or the window would; an
            // exception from the handler comes back wrapped in TargetInvocationException.
            Ui(() => typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, args));
        }

        void WaitFor(Func<bool> done)
        {
            // Each check runs on the UI thread, so controls are read from the thread that owns
            // them.
            Client.WaitFor(() => Ui(done));
        }

        [Fact]
        public void SessionsShowInTheTray()
        {
            using (var ws = Client.Connect(_port))
            {
                // The tray text changes after the server sees the connection on its own thread, so
                // it is polled until it reports one connection.
                WaitFor(() => _trayIcon.BalloonTipText == "Установлено соединение 1.");
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
            }
            // After a normal close, the text is expected to report no connections.
            WaitFor(() => _trayIcon.BalloonTipText == "Нет соединений.");
        }

        [Fact]
        public void FailedCallShowsTheErrorAndAKnownHresultItsText()
        {
            var log = Field<ListView>("_lvLog");
            using (var ws = Client.Connect(_port))
                Client.Call(ws, "{\"id\":1,\"method\":\"NoSuchMethod\",\"params\":[]}");
            // The error reaches the tray asynchronously, so the balloon title is polled first.
            WaitFor(() => _trayIcon.BalloonTipTitle == "Ошибка");
            Assert.Contains("NoSuchMethod", _trayIcon.BalloonTipText);
            Assert.Contains(log.Items.Cast<ListViewItem>(), row => row.ForeColor == System.Drawing.Color.Red);

            // Calls the error handler directly with a COMException that carries this HRESULT, with
            // 0 as the thread id.
            Call("guiError", new COMException("pin", unchecked((int)2148532266)), 0);
            Assert.EndsWith(". Не верный пароль на ключевой контейнер или ПИН токена.", _trayIcon.BalloonTipText);
        }

        [Fact]
        public void StartStopButtonStopsAndStartsTheServer()
        {
            var button = Field<Button>("_btnConnection");
            // The first click stops the running server and the second starts it again, and the
            // state and the label are checked after each.
            Call("_btnConnection_Click", button, EventArgs.Empty);
            Assert.False(_serv.IsStarted());
            Assert.Equal("Старт", button.Text);
            Call("_btnConnection_Click", button, EventArgs.Empty);
            Assert.True(_serv.IsStarted());
            Assert.Equal("Стоп", button.Text);
        }

        [Fact]
        public void LogWindowListsRowsAndClears()
        {
            var log = Field<ListView>("_lvLog");
            // The third column of a log row holds the message. The start line is logged while the
            // form starts up, so the test waits for it.
            WaitFor(() => log.Items.Cast<ListViewItem>().Any(row => row.SubItems[2].Text == "Server started on port " + _port));
            Call("_btnClearLog_Click", null, EventArgs.Empty);
            Assert.Empty(log.Items);
        }

        [Fact]
        public void NotificationsMenuItemSavesTheSetting()
        {
            // The first context-menu item is the notifications toggle, which is checked because
            // the constructor saved true.
            var item = (ToolStripMenuItem)_trayIcon.ContextMenuStrip.Items[0];
            Assert.True(item.Checked);
            Ui(() => item.Checked = false);
            // The setting is read back in the form that bool.ToString writes, "False".
            Assert.Equal("False", ConfigurationManager.AppSettings.Get("showNotifications"));
            Assert.False(_form.ShowNotifications);
        }

        [Fact]
        public void AboutShowsThePluginVersion()
        {
            Call("about_Click", null, EventArgs.Empty);
            Assert.StartsWith("Версия " + _form.Version, _trayIcon.BalloonTipText);
            Assert.Contains("Версия плагина " + _serv.PluginVersion, _trayIcon.BalloonTipText);
        }

        [Fact]
        public void OldVersionIsClosedAndAnnounced()
        {
            // A copy of /bin/sleep under this name gives a running process with that name.
            string oldProcess = Path.Combine(Path.GetTempPath(), "Fennovo.CryptoService");
            File.Copy("/bin/sleep", oldProcess, true);
            var old = Process.Start(oldProcess, "60");
            // One installed product with this name, for the check to report and for the uninstall
            // step to remove.
            File.WriteAllText("installed-products.json", "[{\"ProductCode\":\"{2A0C2F4E-5B7D-4E1A-9C3B-6D8E0F1A2B3C}\",\"ProductName\":\"Fennovo Crypto Service\",\"LocalPackage\":\"b.msi\",\"Version\":\"1.0\"}]");
            var settings = (SettingsBase)typeof(Form1).Assembly.GetType("Fennovo.Agent.Properties.Settings").GetProperty("Default").GetValue(null);
            // Resetting the last alert to the default date makes the alert due now.
            settings["oldVersionAlert"] = new DateTime(2000, 1, 1);

            Call("checkOldVersion");

            Assert.True(old.WaitForExit(5000));
            Assert.Equal("Рекомендуется деинсталлировать \"Fennovo Crypto Service\".", _trayIcon.BalloonTipText);
            // The alert time is expected to be set to the current time, within a minute.
            Assert.True(DateTime.Now - (DateTime)settings["oldVersionAlert"] < TimeSpan.FromMinutes(1));

            // The tray raises the balloon click once the button is up. The question is answered
            // Yes, and stubs/msiexec removes the product.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The timer is created on the UI thread because the Call below blocks that thread
            // inside the handler. A modal question shown there runs its own message loop, and in
            // that loop these ticks press the form's accept button.
            var yes = Ui(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.AcceptButton != null)?.AcceptButton.PerformClick();
                timer.Start();
                return timer;
            });
            Call("_trayIcon_BalloonTipClicked", _trayIcon, EventArgs.Empty);
            // The timer is disposed on the thread that created it, after the handler has returned.
            Ui(() => { yes.Dispose(); return 0; });
            // The uninstall finishes on its own, so the products file is polled until it is an
            // empty array.
            Client.WaitFor(() => File.ReadAllText("installed-products.json") == "[]");
            File.Delete("installed-products.json");
        }

        [Fact]
        public void UserCloseHidesToTrayButApplicationExitCloses()
        {
            // The form is shown first so that hiding it can be seen through Visible.
            Ui(() => { _form.Show(); return 0; });
            var userClosing = new FormClosingEventArgs(CloseReason.UserClosing, false);
            Call("Form1_FormClosing", _form, userClosing);
            // A close by the user is expected to be cancelled, with the window hidden instead.
            Assert.True(userClosing.Cancel);
            Assert.False(_form.Visible);

            var exitCall = new FormClosingEventArgs(CloseReason.ApplicationExitCall, false);
            Call("Form1_FormClosing", _form, exitCall);
            // A close from an application exit is expected to go through.
            Assert.False(exitCall.Cancel);
        }
    }
}
