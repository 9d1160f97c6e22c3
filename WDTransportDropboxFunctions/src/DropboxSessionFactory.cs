using System.ComponentModel.Composition;

using WDTransport.Factories;
using WDTransport.Helpers;

namespace WDTransportDropbox.Factories
{
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", "^(?i)(dropbox:){1}.+?[\\\\/]")]
    [ExportMetadata("IsCloudDevice", "True")]
    public class DropboxSessionFactory : ISessionFactory
    {
        /// <summary>
        /// Without a configPath the session has no settings store: the token it gets by Authorize
        /// lives only in memory.
        /// </summary>
        public ISession CreateSession(string path, string configPath)
        {
            var session = new DropboxSession(path);

            if (!string.IsNullOrEmpty(configPath))
            {
                session.SessionConfiguration = SessionConfigurationHelper.CreateOrOpenSessionConfiguration(configPath, session);
            }
            return session;
        }
    }
}
