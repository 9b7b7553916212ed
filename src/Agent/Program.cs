/*
 * Entry point for a Windows Forms agent that runs in one of three ways. An "install" argument
 * imports certificate files into the current user's stores and saves a free port; "uninstall" only
 * writes to the console. Any other start runs the UI under a per-user named mutex, so each user
 * gets one running instance. Logging is configured first, and exceptions from the whole flow are
 * shown in a message box.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;
using System.Configuration;
using Fennovo.Service;
using System.Collections.Generic;

namespace Fennovo.Agent
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            try
            {
                if (args.Length > 0)
                {
                    if (args[0] == "install")
                    {
                        onInstall();
                        return;
                    }
                    else if (args[0] == "uninstall")
                    {
                        onUninstall();
                        return;
                    }
                }
                // The mutex name joins the user name, with backslashes turned into dots, to the
                // namespace and class name. For example, DOMAIN\alice gives
                // "DOMAIN.alice_Fennovo.Agent.Program". A second launch by that user gets
                // createdNew false and exits silently.
                string mutexId = string.Format("{0}_{1}.{2}", WindowsIdentity.GetCurrent().Name.Replace('\\', '.'), typeof(Program).Namespace, typeof(Program).Name);
                bool createdNew;
                using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, mutexId, out createdNew))
                {
                    if (createdNew)
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Form1 form = new Form1();
                        // The service is started before the firstrun tooltip, so the form is set
                        // up when the tooltip is shown.
                        form.StartServiceApplication();

                        if (args.Length > 0 && args[0] == "firstrun")
                        {
                            onFirstrun(form);
                        }
                        // Application.Run with no form runs the message loop without a main
                        // window, until Application.Exit is called.
                        Application.Run();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Fennovo.Service.Helper.GetMessages(ex), "Fennovo Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void onInstall()
        {
            Console.WriteLine("install");
            try
            {
                X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2 cert = new X509Certificate2("ComodoCross1.cer");
                store.Add(cert);
                cert = new X509Certificate2("ComodoCross2.cer");
                store.Add(cert);
                store.Close();
                cert = new X509Certificate2("AddTrustRoot.cer");
                store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // The root certificate is added only if no certificate with its thumbprint is
                // already in the store, so a repeated install does not add it again.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0)
                    store.Add(cert);
                store.Close();
            }
            catch (Exception ex)
            {
                // A certificate failure is reported but does not stop port selection below.
                MessageBox.Show("Ошибка установки кросс сертификатов:\r\n" + Helper.GetMessages(ex), "Fennovo Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            List<int> possiblePorts = null;
            string ports = ConfigurationManager.AppSettings.Get("ports");
            if (!string.IsNullOrEmpty(ports))
            {
                // A "ports" setting of "8080, 8443" becomes [8080, 8443]. A non-numeric entry
                // throws, and that exception reaches Main's handler.
                possiblePorts = ports.Split(',').Select(s => int.Parse(s.Trim())).ToList();
            }
            // possiblePorts stays null when the setting is missing or empty.
            List<int> freePorts = CryptoServer.GetFreePorts(possiblePorts);
            if (freePorts.Count > 0)
            {
                // Only the first free port is saved; if there is none, no port setting is written.
                Helper.SaveAppSetting("port", freePorts.First().ToString());
            }
        }

        private static void onUninstall()
        {
            Console.WriteLine("uninstall");
        }

        private static void onFirstrun(Form1 form)
        {
            Console.WriteLine("firstrun");
            form.InfoTooltip("Программа «FennoVo Agent» успешно установлена на Ваш компьютер.\r\nВерсия " + form.Version + ", сборка " + form.ModifiedTime.ToShortDateString() + ".\r\nРекомендуем повторно запустить открытые браузеры.", 5000);
        }
    }
}
