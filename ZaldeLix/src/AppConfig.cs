using System.Configuration;
using System.Linq;

namespace ObsaVio.Backup
{
    /// <summary>
    /// Class to receive all configuration information from x.config.
    /// </summary>
    static class AppConfig {
        /// <summary>
        /// Highest message code to log.
        /// </summary>
        public static int LogMessages {
            get {
                // The setting must exist and parse as an integer, or this getter throws; it is
                // read fresh on every access.
                return int.Parse(System.Configuration.ConfigurationManager.AppSettings["logMessages"]);
            }
        }
    }
}
