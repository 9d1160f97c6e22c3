using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using WDTransport.Functions;

namespace WDTransport.Factories
{
    /// <summary>
    /// This class is used in order to transport session.
    /// </summary>
    public static class TransportProperties
    {
        /// <summary>
        /// A global setting with no locking; every user of it sees the same value.
        /// </summary>
        public static bool PreferIJournal2 { get; set; }

        public static bool UseLanSecure { get; set; }
    }

    public class BasePath
    {
        /// <summary>
        /// backing storage for the loaded plugins path
        /// </summary>
        private static string _pluginsPath = String.Empty;
        
        /// <summary>
        /// The "Plugins" folder beside the executing assembly from which the plugins are loaded, if it does not exist its created.
        /// </summary>
        public static string PluginsPath
        {
            // The path is looked up once, but the folder is checked and created again on every
            // read.
            get
            {
                    if (String.IsNullOrEmpty(_pluginsPath))
                    {
                        Assembly currentAssembly = Assembly.GetExecutingAssembly();
                        _pluginsPath = Path.Combine(
                            Path.GetDirectoryName(currentAssembly.Location),
                            "Plugins");
                    }

                    if (!Directory.Exists(_pluginsPath))
                    {
                        // The folder is made here so that DirectoryCatalog, which needs an
                        // existing directory, can open it.
                        Directory.CreateDirectory(_pluginsPath);
                    }
                   
                return _pluginsPath;
            }
        }
    }


    /// <summary>
    /// This is the session factory which is used to create sessions for a particular path.   
    /// </summary>
    public class SessionFactory
    {
        /// <summary>
        /// A list of WDSessions which are created lazyliy during the usage.
        /// </summary>
        [ImportMany(RequiredCreationPolicy = CreationPolicy.NonShared)]
        private Lazy<ISessionFactory, IDictionary<string, object>>[] SessionFactories { get; set; }

        /// <summary>
        /// Contains all session path implementations.
        /// </summary>
        [ImportMany(typeof(IPath))]
        private IEnumerable<IPath> SessionPath { get; set; }
        
        /// <summary>
        /// Composes the session factories from the plugin assemblies if none are loaded yet.
        /// </summary>
        private void Compose(string pluginPath = null)
        {
            //Load all plugin assemblies from the given directory, or from the
            //"Plugins" directory beside the assembly if none is given.
            if (String.IsNullOrEmpty(pluginPath))
                pluginPath = BasePath.PluginsPath;
            // Parts are composed only once; after the first load the pluginPath of later calls is
            // ignored.
            if (SessionFactories == null || SessionFactories.Length == 0)
            {
                var catalogs = new AggregateCatalog();
                var directoryCatalog = new DirectoryCatalog(pluginPath);
                catalogs.Catalogs.Add(directoryCatalog);
                var container = new CompositionContainer(catalogs);
                // Fills both SessionFactories and SessionPath from the plugin assemblies.
                container.ComposeParts(this);
            }
        }

        /// <summary>
        /// creates instance of SessionFactory
        /// </summary>
        private SessionFactory()
        {
        }

        /// <summary>
        /// Builds the singleton and the cloud-type list before any static member is used.
        /// </summary>
        static SessionFactory()
        {
            Factory = new SessionFactory();
            CloudDeviceSessionTypeList = new List<Type>();
        }

        protected static List<Type> CloudDeviceSessionTypeList { get; set; }

        public static bool IsCloudDeviceSesion(ISession session)
        {
            Type sessionType = session.GetType();
            // Only types recorded by CheckIfCloudSession count; a type that has not yet been
            // created through GetSession2 gives false.
            return CloudDeviceSessionTypeList.Any(t => t == sessionType);
        }

        /// <summary>
        /// Gets the session.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="configPath">The config path.</param>
        /// <returns></returns>
        public static ISession GetSession(string path, string configPath)
        {
            // A null plugin path means the default Plugins folder is used.
            return GetSession2(path, configPath, null);
        }

        public static ISession GetSession2(string path, string configPath, string pluginPath = null)
        {
            Factory.Compose(pluginPath);

            // A null or empty path returns null and not a session.
            if (!String.IsNullOrEmpty(path))
            {
                // Factories are tried in the order they were composed, and the first TransportType
                // pattern that matches wins.
                foreach (var factory in Factory.SessionFactories)
                {
                    if (factory.Metadata.ContainsKey("TransportType"))
                    {
                        var transportRegex = (string) factory.Metadata["TransportType"];
                        // The pattern is not anchored, so a match anywhere in the path counts.
                        var regex = new Regex(transportRegex);

                        if (regex.IsMatch(path))
                        {
                            var session = factory.Value.CreateSession(path, configPath);
                            CheckIfCloudSession(factory, session);
                            return session;
                        }
                    }
                }
                // A path that no factory matches raises NotSupportedException carrying the path.
                throw new NotSupportedException(path);
            }
            
            return null;
        }

        /// <summary>
        /// Joins the abstract root expressions.
        /// </summary>
        /// <returns></returns>
        public static string JoinAbstractRootExpressions()
        {
            // SessionPath is filled only after a GetSession call has composed the parts; before
            // that this returns an empty string.
            if (Factory.SessionPath != null)
            {
                return
                    string.Join("|",
                                Factory.SessionPath.Select(x => x.AbstractRootExpression)
                                .ToArray());
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the abstract root expression.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public static string GetAbstractRootExpression(string path)
        {
            // Before SessionPath has been composed there is no root, as in JoinAbstractRootExpressions.
            if (Factory.SessionPath == null)
            {
                return string.Empty;
            }

            var pathImplementaion =
                Factory.SessionPath.FirstOrDefault(x => x.IsAbstractPath(path));

            if (pathImplementaion == null)
            {
                return string.Empty;
            }

            return pathImplementaion.AbstractRootExpression;
        }

        protected static void CheckIfCloudSession(
            Lazy<ISessionFactory, IDictionary<string, object>> factory, ISession session)
        {
            if (factory.Metadata.ContainsKey("IsCloudDevice"))
            {
                // The metadata value must read as "True" or "False", or bool.Parse throws.
                var value = factory.Metadata["IsCloudDevice"].ToString();
                var isCloudDevice = bool.Parse(value);

                if (isCloudDevice)
                {
                    Type sessionType = session.GetType();

                    // Each session type is added once, so the list holds no duplicates.
                    if (!CloudDeviceSessionTypeList.Contains(sessionType))
                    {
                        CloudDeviceSessionTypeList.Add(sessionType);
                    }
                }
            }
        }

        /// <summary>
        /// A singleton instance of session factory which maintains list of
        /// session object.
        /// </summary>
        private static SessionFactory Factory;

        public static bool IsSessionLive { get; set; }
    }
}
