using System.ComponentModel.Composition;

using WDTransport.Factories;
using WDTransport.Helpers;

namespace WDTransportLocal.Factories
{
    /// <summary>
    /// Opens sessions for absolute local paths, which start with '/' (or '\'); not a cloud device.
    /// </summary>
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", @"^[\\/]")]
    public class LocalSessionFactory : ISessionFactory
    {
        /// <summary>
        /// A local session keeps no settings, so configPath is not used.
        /// </summary>
        public ISession CreateSession(string path, string configPath)
        {
            return new LocalSession(path);
        }
    }

    /// <summary>
    /// Judges local paths by the rules in Plugins/BaseBlacklist.xml.
    /// </summary>
    [Export(typeof(IBlacklist))]
    [ExportMetadata("BlacklistType", @"^[\\/]")]
    public class LocalBlacklist : BaseBlacklist
    {
    }
}
