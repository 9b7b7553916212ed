/*
 * Hosts a CryptoServer in a tray application. The constructor subscribes to the server's log,
 * error, session and message events, and StartServiceApplication builds the tray menu and starts
 * the server. Those events can arrive on worker threads, so each handler posts itself back to the
 * UI thread before it touches the tray icon or the log list. An error sets _lastErrorTime, and
 * noError then holds back routine icon and balloon updates for _errorShowMilliseconds so the error
 * stays shown. Session changes and an hourly timer look for an installed old product, stop its
 * process for the current user and offer to uninstall it through a balloon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using log4net.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using npCryptxLib;
using Fennovo.Agent.Properties;
using Fennovo.Service;
using Timer = System.Windows.Forms.Timer;

namespace Fennovo.Agent
{
    public partial class Form1 : Form
    {
        CryptoServer _serv = new CryptoServer();
        /// <summary>
        /// Static log4net logger looked up by name. log writes to it only when the server's level
        /// is Info or lower, and onError writes to it always.
        /// </summary>
        static readonly ILog _log = LogManager.GetLogger("LOGGER");
        private readonly string _productName = "Fennovo Agent";
        private readonly string _oldProductName = "Fennovo Crypto Service";
        private readonly string _oldProcessName = "Fennovo.CryptoService";
        /// <summary>
        /// Used as the balloon text and also as a marker: _trayIcon_BalloonTipClicked compares the
        /// current balloon text with it to tell whether the uninstall prompt was clicked.
        /// </summary>
        private readonly string _uninstallOldVersion = "Рекомендуется деинсталлировать \"Fennovo Crypto Service\".";
        /// <summary>
        /// Starts at DateTime.MinValue, so noError is true until the first error.
        /// </summary>
        private DateTime _lastErrorTime;
        private readonly int _errorShowMilliseconds;
        private readonly bool _logging;
        /// <summary>
        /// checkOldVersion returns early if the last old-version alert was shown less than this
        /// many hours ago.
        /// </summary>
        private int _oldVersionAlertMinHoursPeriod = 24;  //  1 д
        /// <summary>
        /// The hourly timer calls checkOldVersion only once this many hours have passed since the
        /// last alert. This makes the timer repeat the alert weekly, while session changes can
        /// repeat it daily.
        /// </summary>
        private int _oldVersionAlertMaxHoursPeriod = 7 * 24;  //  неделя
        /// <summary>
        /// ProductCode of the installed old product, or null when checkOldVersion found none. The
        /// balloon click handler uses it.
        /// </summary>
        private string _oldProductCode;
        /// <summary>
        /// Used both as the context menu item text and as the value cm_ItemClicked compares
        /// against, so the two must stay equal.
        /// </summary>
        private readonly string _sCopy = "Копировать";
        /// <summary>
        /// Created on the first sighting of the old product, and stopped and set to null once it is
        /// no longer found.
        /// </summary>
        Timer _timerOldVersionAlert;
        /// <summary>
        /// Caches the plugin build-date suffix for about_Click. Empty means it has not been found
        /// yet.
        /// </summary>
        private string _pluginLastWriteTime = string.Empty;
        /// <summary>
        /// Set when an old process owned by the current user was found. It is never cleared, so
        /// later checks will still alert even if no old process is running any more.
        /// </summary>
        bool _wasOldProcess;

        public Form1()
        {
            InitializeComponent();

            _serv.OnLog += guiLog;
            _serv.OnError += guiError;
            _serv.OnSession += onSession;
            _serv.OnMessage += onMessage;
            // A missing key falls back to 5000 ms. A value that is present but not a number makes
            // int.Parse throw here, and the form is not created.
            _errorShowMilliseconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("errorShowMilliseconds") ?? "5000");
            _logging = bool.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("logInMenu") ?? "false");
            // log4net orders All below Info below Warn. With logging on, log also writes to the
            // file. With Warn it does not, and only errors reach the file.
            _serv.LogLevel = _logging ? Level.All : Level.Warn;
            // Lets the server end the application. Application.Exit closes the form with
            // ApplicationExitCall, which Form1_FormClosing does not cancel. It runs on the UI
            // thread, and the icon is hidden first, as in ExitClick.
            _serv.Exit = () => BeginInvoke(new Action(() => { _trayIcon.Visible = false; Application.Exit(); }));
            // The form stays hidden, so its handle and the log list's are made here for the
            // server's events to be marshalled to the UI thread.
            CreateHandle();
            _ = _lvLog.Handle;
        }

        void _timerOldVersionAlert_Tick(object sender, EventArgs e)
        {
            try
            {
                // The timer fires every hour, but it calls checkOldVersion only after a full week
                // since the last alert. The daily check inside checkOldVersion then always passes.
                if ((DateTime.Now - Settings.Default.oldVersionAlert).TotalHours >= _oldVersionAlertMaxHoursPeriod)
                    checkOldVersion();
            }
            catch (Exception exc)
            {
                onError(exc);
            }
        }

        /// <summary>
        /// Запуск или остановка.
        /// </summary>
        private void _btnConnection_Click(object sender, EventArgs e)
        {
            try
            {
                if (_serv.IsStarted())
                {
                    _serv.Stop();
                    _btnConnection.Text = "Старт";
                }
                else
                {
                    _serv.Start();
                    _btnConnection.Text = "Стоп";
                    checkAndKillOldProcess();
                }
            }
            catch (Exception exc)
            {
                onError(exc);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close started by the user is cancelled and turned into hiding to the tray.
            // Closes from Application.Exit, Windows shutdown and similar reasons go ahead.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                _trayIcon.Visible = true;
                // Product name is used as the balloon text only when no error or other balloon
                // text is pending. This keeps a recent error message from being overwritten.
                if (String.IsNullOrEmpty(_trayIcon.BalloonTipText) && string.IsNullOrEmpty(_trayIcon.BalloonTipTitle ) && noError)
                    _trayIcon.BalloonTipText = _productName;
                if (ShowNotifications)
                    _trayIcon.ShowBalloonTip(1000);
                Hide();
            } 
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        /// <summary>
        /// Adds a row with time, thread id in hex and text. It does nothing unless logInMenu is
        /// true. The thread id is taken before marshalling, so the row shows the caller's thread
        /// and not the UI thread. For example, thread 26 is shown as "1a".
        /// </summary>
        void guiLog(string str, int threadId = 0)
        {
            if (!_logging)
                return;
            if (threadId == 0)
                threadId = Thread.CurrentThread.ManagedThreadId;
            if (_lvLog.InvokeRequired)
            {
                _lvLog.BeginInvoke(new CryptoServer.DOnLog(guiLog), new Object[] { str, threadId });
                return;
            }

            _lvLog.Items.Add(new ListViewItem(new[] { DateTime.Now.ToString("HH:mm:ss"), threadId.ToString("x"), str }));
            _lvLog.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
        }

        /// <summary>
        /// Shows an exception in the tray. It adds a red row with the full exception text when
        /// logging is on, and sets the error icon and balloon. Calls from other threads are posted
        /// to the UI thread with their original thread id.
        /// </summary>
        void guiError(Exception exc, int threadId = 0)
        {
            try
            {
                if (threadId == 0)
                    threadId = Thread.CurrentThread.ManagedThreadId;
                if (_lvLog.InvokeRequired)
                {
                    _lvLog.BeginInvoke(new CryptoServer.DOnError(guiError), new object[] { exc, threadId });
                    return;
                }

                DateTime now = DateTime.Now;
                // Starts the noError quiet window. For the next _errorShowMilliseconds, onSession
                // and onMessage leave the error icon and text in place.
                _lastErrorTime = now;

                var str = Helper.GetMessages(exc);

                if (_logging )
                {
                    var lvwItem = _lvLog.Items.Add(new ListViewItem(new[] {now.ToString("HH:mm:ss"), threadId.ToString("x"), exc.ToString()}));
                    lvwItem.ForeColor = System.Drawing.Color.Red;
                    _lvLog.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
                }

                // GetHRForException returns a signed int, and the cast to uint lets it match these
                // unsigned constants. For matching codes, the text from Helper.GetMessages is
                // replaced with a fixed message about the key container password or PIN, PIN retry
                // limits, or a missing key medium. Other codes keep the original text.
                switch (((uint) Marshal.GetHRForException(exc)))
                {
                    case 2148532331:
                        str = "Не задан или не верный пароль на ключевой контейнер или ПИН токена.";
                        break;
                    case 2148532266:
                        str = "Не верный пароль на ключевой контейнер или ПИН токена.";
                        break;
                    case 2148532332:
                        str = "Превышено число попыток ввода пин-кода, повторите попытку позже.";
                        break;
                    case 2148073503:
                    case 2148073497:
                    case 2148073494:
                        str = "Не вставлен ключевой носитель.";
                        break;
                }

                str = now.ToString("HH:mm:ss") + ". " + str;
                Icon = _trayIcon.Icon = Resources.Error;
                _trayIcon.BalloonTipIcon = ToolTipIcon.Error;
                _trayIcon.BalloonTipText = str;
                // NotifyIcon tooltip text is limited to 63 characters. Longer text is cut to 60
                // characters plus "...". For example, an 80-character message becomes exactly 63
                // characters.
                _trayIcon.Text = str.Length < 64 ? str : str.Substring(0, 60) + "...";
                _trayIcon.BalloonTipTitle = "Ошибка";
                if (ShowNotifications)
                    _trayIcon.ShowBalloonTip(_errorShowMilliseconds);
            }
            catch (Exception e)
            {
                // If reporting the error fails, both exceptions are shown in a message box so
                // neither is lost.
                MessageBox.Show(exc.Message + Environment.NewLine + e.Message, "Errors", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void log(String str)
        {
            try
            {
                if (_serv.LogLevel <= Level.Info)
                    _log.Info(str);
                guiLog(str);
            }
            catch (Exception e)
            {
                onError(e);
            }
        }

        /// <summary>
        /// Writes the exception to the file log and to the tray, and swallows anything those calls
        /// throw. This lets every catch block in the form call it safely.
        /// </summary>
        void onError(Exception exc)
        {
            try
            {
            _log.Error(exc);
            guiError(exc);
            }
            catch (Exception)
            {
            }
        }

        bool noError
        {
            // True when more than _errorShowMilliseconds have passed since the last error. For
            // example, with 5000 ms, an error at 10:00:00 keeps it false until just after
            // 10:00:05.
            get { return (DateTime.Now - _lastErrorTime).TotalMilliseconds > _errorShowMilliseconds; }
        }

        /// <summary>
        /// Sets the icon to the session image when the count is above zero and to the free image
        /// when it is zero, and shows an info balloon with the count. Each change also runs
        /// checkOldVersion, which has its own daily limit.
        /// </summary>
        void onSession(int sessionCount)
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new CryptoServer.DOnSession(onSession), new object[] { sessionCount });
                    return;
                }

                if (noError)
                {
                    Icon = _trayIcon.Icon = sessionCount > 0 ? Resources.Session : Resources.Free;
                    InfoTooltip(sessionCount == 0 ? "Нет соединений." : "Установлено соединение " + sessionCount + ".", 3000);

                    checkOldVersion();
                }
            }
            catch (Exception exc)
            {
                onError(exc);
            }
        }

        /// <summary>
        /// Shows the work icon while messages are pending and the session icon when none are. It
        /// also resets the balloon and tooltip to the product name, which clears an old error text
        /// once the quiet window has passed.
        /// </summary>
        void onMessage(uint messagesInHandle)
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new CryptoServer.DOnMessage(onMessage), new object[] { messagesInHandle });
                    return;
                }
                if (noError)
                {
                    Icon = _trayIcon.Icon = messagesInHandle > 0 ? Resources.Work : Resources.Session;
                    _trayIcon.BalloonTipIcon = ToolTipIcon.None;
                    _trayIcon.BalloonTipText = _productName;
                    _trayIcon.Text = _productName;
                    _trayIcon.BalloonTipTitle = String.Empty;
                }
            }
            catch (Exception exc)
            {
                onError(exc);
            }
        }

        private void _btnClearLog_Click(object sender, EventArgs e)
        {
            _lvLog.Items.Clear();
        }

        private void _btnSendData_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Minimizing hides the form to the tray. Returning to Normal, for example through
        /// log_Click, hides the tray icon, and closing or minimizing again makes it visible.
        /// </summary>
        private void Form1_Resize(object sender, EventArgs e)
        {
            switch (this.WindowState)
            {
                case FormWindowState.Minimized:
                    _trayIcon.Visible = true;
                    if (noError)
                    {
                        // If a balloon text is already set, it is kept and only the title is
                        // changed to the product name.
                        if (String.IsNullOrEmpty(_trayIcon.BalloonTipText))
                            _trayIcon.BalloonTipText = _productName;
                        else
                            _trayIcon.BalloonTipTitle = _productName;
                    }
                    
                    if (ShowNotifications)
                        _trayIcon.ShowBalloonTip(500);
                    Hide();
                    break;

                case FormWindowState.Normal:
                    _trayIcon.Visible = false;
                    break;
            }
        }

        void log_Click(Object sender, EventArgs e)
        {
            // Show comes before the WindowState change, so that Form1_Resize sees Normal and hides
            // the tray icon.
            Show();
            WindowState = FormWindowState.Normal;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                // Adds the copy menu to the log list. Its handler works on the rows selected when
                // it is clicked.
                ContextMenuStrip logMenu = new ContextMenuStrip();
                logMenu.Items.Add(_sCopy);
                logMenu.ItemClicked += new ToolStripItemClickedEventHandler(cm_ItemClicked);
                this._lvLog.ContextMenuStrip = logMenu;
            }
            catch (Exception exc)
            {
                onError(exc);
            }
        }

        void cm_ItemClicked(Object sender, ToolStripItemClickedEventArgs e)
        {
            try
            {
                var sels = _lvLog.SelectedItems;
                if (e.ClickedItem.Text == _sCopy)
                {
                    var text = string.Empty;
                    // Each selected row becomes "time thread text" on its own line. With nothing
                    // selected the text stays empty, and the clipboard is left unchanged.
                    foreach (ListViewItem sel in sels)
                        text += sel.Text + " " + sel.SubItems[1].Text + " " + sel.SubItems[2].Text + Environment.NewLine;
                    if (text.Length > 0)
                    {
                        Clipboard.SetText(text);
                        MessageBox.Show("Выделенные строки лога скопированы в буфер обмена.");
                    }
                }
            }
            catch (Exception exc)
            {
                onError(exc);
            }
        }

        public bool ShowNotifications
        {
            // Read from the application config on every access, and false when the key is missing.
            // The setter saves the value through Helper.SaveAppSetting.
            get { return bool.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("showNotifications") ?? "false"); }
            set { Helper.SaveAppSetting("showNotifications", value.ToString()); }
        }

        public String Version
        {
            // ProductVersion from the running assembly's file version resource, shown in the log
            // and the About balloon.
            get { return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion; }
        }

        public DateTime ModifiedTime
        {
            get
            {
                var fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
                return fileInfo.LastWriteTime;
            }
        }

        /// <summary>
        /// Запуск как службы winForms.
        /// </summary>
        public void StartServiceApplication()
        {
            _trayIcon.Text = _productName;
            _trayIcon.Icon = Resources.Free;

            var cm = new ContextMenuStrip();

            cm.Closing += TrayMenu_Closing;

            var tmsNotific = new ToolStripMenuItem
                {
                    Text = "Показывать уведомления",
                    CheckOnClick = true
                };
            tmsNotific.CheckedChanged += ShowNotificationOnCheckedChanged;
            cm.Items.Add(tmsNotific);

            var about = new ToolStripMenuItem {Text = "О программе"};
            about.Click += about_Click;
            cm.Items.Add(about);

            if (_logging)
            {
                var cmsLog = new ToolStripMenuItem {Text = "Показать лог программы"};
                cm.Items.Add(cmsLog);
                cmsLog.Click += log_Click;
            }

            var exit = new ToolStripMenuItem {Text = "Закрыть приложение"};
            cm.Items.Add(exit);
            exit.Click += ExitClick;

            _trayIcon.ContextMenuStrip = cm;
            _trayIcon.Visible = true;
            if (noError)
                _trayIcon.BalloonTipText = _productName;
            if (ShowNotifications)
                _trayIcon.ShowBalloonTip(3000);

            // Log useful information
            try
            {
                log("OS version: " + Environment.OSVersion.VersionString);
                log("CLR version: " + Environment.Version.ToString());
                log("FennovoAgent version: " + Version + "  " + ModifiedTime);
                log("UserDomainName: " + Environment.UserDomainName);
            }
            catch (Exception exc)
            {
                onError(exc);
            }

            try
            {
                _serv.Start();
                // Set only after Start succeeds, so a failed start leaves the item unchecked.
                // Setting Checked raises CheckedChanged, which saves the same value back to the
                // config.
                tmsNotific.Checked = ShowNotifications;
                _btnConnection.Text = "Стоп";
                checkAndKillOldProcess();
            }
            catch (Exception exc)
            {
                onError(exc);
                _trayIcon.Icon = Resources.Error;
            }
        }

        /// <summary>
        /// Stops processes with the old process name whose owner matches the current Windows
        /// identity, ignoring case. Processes of other users are skipped. CloseMainWindow is tried
        /// first, and Kill is used when it returns false, for example when there is no main window.
        /// </summary>
        void checkAndKillOldProcess()
        {
            String ownerPerson = WindowsIdentity.GetCurrent().Name;
            foreach (Process p in Process.GetProcesses())
            {
                if (_oldProcessName.Equals(p.ProcessName))
                {
                    try
                    {
                        string processOwner = _serv.GetProcessOwner(p);
                        if (!ownerPerson.Equals(processOwner, StringComparison.CurrentCultureIgnoreCase ))
                            continue;

                        if (!p.CloseMainWindow())
                            p.Kill();
                    }
                    catch(Exception exc)
                    {
                        onError(exc);
                    }
                    // Reached for own processes and also when reading the owner or closing fails.
                    // A skipped process of another user does not set the flag.
                    _wasOldProcess = true;
                }
            }
        }

        /// <summary>
        /// Проверка наличия старой версии.
        /// </summary>
        void checkOldVersion()
        {
            // At most one alert per _oldVersionAlertMinHoursPeriod hours. The time of the last
            // alert is kept in user settings, so the limit still applies after a restart.
            if ((DateTime.Now - Settings.Default.oldVersionAlert).TotalHours < _oldVersionAlertMinHoursPeriod)
                return;
            string packageStr = new UtilitiesClass().GetInstalledInfo(String.Empty);
            // GetInstalledInfo returns a JSON array. Fields are matched by name onto
            // ApplicationInfo, and only ProductName and ProductCode are read.
            List<ApplicationInfo> installedApps = JsonConvert.DeserializeObject<List<ApplicationInfo>>(packageStr);
            _oldProductCode = null;

            foreach (var app in installedApps)
                if (_oldProductName.Equals(app.ProductName ))
                {
                    _oldProductCode = app.ProductCode;
                    if (_timerOldVersionAlert == null)
                    {
                        _timerOldVersionAlert = new Timer();
                        _timerOldVersionAlert.Interval = 3600000;  //   1 час
                        _timerOldVersionAlert.Tick += _timerOldVersionAlert_Tick;
                        _timerOldVersionAlert.Start();
                    }

                    checkAndKillOldProcess();

                    // The product is installed, but no old process owned by this user was seen. No
                    // balloon is shown, and the timestamp is not saved, so the next check tries
                    // again.
                    if (!_wasOldProcess)
                        break;    //   старый процесс не был запущен

                    _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
                    _trayIcon.BalloonTipText = _uninstallOldVersion;
                    _trayIcon.BalloonTipTitle = _productName;
                    _trayIcon.ShowBalloonTip(10000);

                    // Saving the time starts the 24-hour limit for checks from session changes and
                    // the 7-day limit for checks from the timer.
                    Settings.Default.oldVersionAlert = DateTime.Now;
                    Settings.Default.Save();
                    break;
                }

            // The old product is no longer installed, so the hourly timer is stopped. A new one is
            // created if the product shows up again.
            if (_oldProductCode == null && _timerOldVersionAlert != null)
            {
                _timerOldVersionAlert.Stop();
                _timerOldVersionAlert = null;
            }
        }

        void about_Click(object sender, EventArgs e)
        {
            // The plugin DLL's write date is looked up once and cached. If zero or several modules
            // match, the count is reported as an error and the suffix stays empty, so the next
            // click tries again.
            if (String.IsNullOrEmpty(_pluginLastWriteTime))
            {
                try
                {
                    var modules = from ProcessModule m in Process.GetCurrentProcess().Modules
                                  where m.ModuleName.Equals("npCryptx.dll")
                                  select m;
                    if (modules.Count() == 1)
                    {
                        FileInfo finfo = new FileInfo(modules.First().FileName);
                        _pluginLastWriteTime = ", сборка " + finfo.LastWriteTime.ToShortDateString();
                    }
                    else
                        onError(new Exception(modules.Count() + " - количество npCryptx.dll"));
                }
                catch (Exception exc)
                {
                    onError(exc);
                }
            }

            _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            _trayIcon.BalloonTipText = "Версия " + Version + ", сборка " + ModifiedTime.ToShortDateString() + "\r\n" +
                                      "Версия плагина " + _serv.PluginVersion + _pluginLastWriteTime;
            _trayIcon.BalloonTipTitle = "Fennovo Agent";
            _trayIcon.ShowBalloonTip(3000);
        }

        private void ShowNotificationOnCheckedChanged(object sender, EventArgs eventArgs)
        {
            ToolStripMenuItem item = (ToolStripMenuItem)sender;
            ShowNotifications = item.Checked;
        }

        private void TrayMenu_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
        }

        public void InfoTooltip(String message, int timeOut = 3000)
        {
            _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            _trayIcon.BalloonTipText = message;
            _trayIcon.Text = _productName;
            _trayIcon.BalloonTipTitle = "Информация";
            if (ShowNotifications)
                _trayIcon.ShowBalloonTip(timeOut);
        }

        /// <summary>
        /// Environment.Exit ends the process straight away without running the form close path. The
        /// icon is hidden first so it does not stay in the notification area.
        /// </summary>
        private void ExitClick(object sender, EventArgs eventArgs)
        {
            try
            {
                _serv.Stop();
            }
            catch (Exception exc)
            {
                onError(exc);
            }

            _trayIcon.Visible = false;

            Environment.Exit(0);
        }

        private void _trayIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            // Acts only on the uninstall balloon and only while a product code is known. Any other
            // balloon click does nothing. The button is already up when the tray raises the click.
            if (_uninstallOldVersion.Equals(_trayIcon.BalloonTipText) && !String.IsNullOrEmpty(_oldProductCode))
            {
                TopMost = true;
                Guid productCode;
                if (MessageBox.Show(this, _uninstallOldVersion + Environment.NewLine + "Он более не используется.\r\n\r\nДеинсталлировать?", _productName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
                    && Guid.TryParse(_oldProductCode, out productCode))
                    Process.Start("msiexec", "/uninstall " + _oldProductCode + " /qb-");
            }
        }

        private void _trayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // A left click shows the last balloon again if it has text.
            if (e.Button == MouseButtons.Left && !string.IsNullOrEmpty(_trayIcon.BalloonTipText))
                _trayIcon.ShowBalloonTip(3000);
        }

        /// <summary>
        /// Saves every row, not only the selected ones, in the same "time thread text" format as
        /// the copy menu. An empty log shows a message and no dialog is opened.
        /// </summary>
        private void _btnSaveLog_Click(object sender, EventArgs e)
        {
            try
            {
                var lines = new List<String>();
                foreach (ListViewItem sel in _lvLog.Items)
                    lines.Add(sel.Text + " " + sel.SubItems[1].Text + " " + sel.SubItems[2].Text);
                if (lines.Count == 0)
                {
                    MessageBox.Show("Лог пуст.");
                    return;
                }

                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = "Сохраните лог";
                    dlg.FileName = "FennovoAgent.log";
                    dlg.RestoreDirectory = true;
                    if (dlg.ShowDialog() == DialogResult.OK)
                        File.WriteAllLines(dlg.FileName, lines.ToArray());
                }
            }
            catch (Exception exc)
            {
                onError(exc);
            }
        }

        /// <summary>
        /// Holds one entry from the installed-software JSON. Newtonsoft fills the public fields by
        /// name, and checkOldVersion reads only ProductCode and ProductName.
        /// </summary>
        private struct ApplicationInfo
        {
            public string ProductCode;
            public string ProductName;
            public string LocalPackage;
            public string Version;
        }
    }
}
