using System;
using System.Configuration;
using System.IO;
using WDTransport.Factories;

namespace WDTransport.Helpers
{
    /// <summary>
    /// The settings file of one session. A device session keeps its device user and the
    /// encrypted auth code in its appSettings, which also name the device: Url and DeviceTypeUrn.
    /// </summary>
    public static class SessionConfigurationHelper
    {
        /// <summary>
        /// Opens the file at configPath, written empty first when it is missing. A device session
        /// gets the file, then its DeviceTypeUrn and Url; setting the Url builds the device client
        /// with the credentials the file holds.
        /// </summary>
        public static Configuration CreateOrOpenSessionConfiguration(string configPath, ISession session)
        {
            if (!File.Exists(configPath))
            {
                File.WriteAllText(configPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<configuration>\r\n</configuration>\r\n");
            }
            var map = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            var device = session as ISessionMyCloud;
            if (device != null)
            {
                var settings = configuration.AppSettings.Settings;
                device.SessionConfiguration = configuration;
                if (settings["DeviceTypeUrn"] != null)
                {
                    device.DeviceTypeUrn = settings["DeviceTypeUrn"].Value;
                }
                if (settings["Url"] != null)
                {
                    device.Url = new Uri(settings["Url"].Value);
                }
            }
            return configuration;
        }
    }
}
