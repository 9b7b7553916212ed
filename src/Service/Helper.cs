using System;
using System.Configuration;
using System.Reflection;
using System.Text;

namespace Fennovo.Service
{
    public static class Helper
    {
        /// <summary>
        /// The message of the exception and of each inner exception, one a line.
        /// </summary>
        public static string GetMessages(Exception exception)
        {
            var sb = new StringBuilder();
            for (var e = exception; e != null; e = e.InnerException)
                sb.AppendLine(e.Message);
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Saves the key in the appSettings of the config file that ConfigurationManager.AppSettings
        /// reads, so that the next read sees the new value.
        /// </summary>
        public static void SaveAppSetting(string key, string value)
        {
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;
            if (settings[key] == null)
                settings.Add(key, value);
            else
                settings[key].Value = value;
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection does nothing; dropping its cached configuration makes the next
            // read load the file. The field is not there on .NET Framework.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            system?.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(system, null);
        }
    }
}
