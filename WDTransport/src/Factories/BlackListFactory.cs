using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Text.RegularExpressions;
using WDTransport.Functions;

namespace WDTransport.Factories
{
    /// <summary>
    /// Holds the blacklist plugins found by the static constructor, and picks one by its
    /// BlacklistType pattern.
    /// </summary>
    public class BlacklistFactory : IDisposable
    {
        /// <summary>
        /// A singleton instance of blacklist factory which maintains list of
        /// blacklist objects.
        /// </summary>
        private static BlacklistFactory Factory;

        [ImportMany(typeof(IBlacklist))]
        public Lazy<IBlacklist, IDictionary<string, object>>[] Blacklists { get; set; }

        public void Dispose()
        {
            // Clears the static singleton; static calls made after this throw, because the static
            // constructor does not run again.
            Factory = null;
            Blacklists = null;
        }

        private BlacklistFactory()
        {
            //Search the plugins directory for blacklist plugins, which are
            //selected later by their "BlacklistType" metadata.
            var catalogs = new AggregateCatalog();
            // Reading PluginsPath also makes the folder if it is missing.
            var directoryCatalog = new DirectoryCatalog(BasePath.PluginsPath);
            catalogs.Catalogs.Add(directoryCatalog);
            var container = new CompositionContainer(catalogs);
            container.ComposeParts(this);
        }

        static BlacklistFactory()
        {
            Factory = new BlacklistFactory();
        }

        /// <summary>
        /// Gets the blacklist.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public static IBlacklist GetBlacklist(string path)
        {
            // The first BlacklistType pattern that matches wins; null is returned when none
            // matches.
            foreach (var blacklist in Factory.Blacklists)
            {
                if (blacklist.Metadata.ContainsKey("BlacklistType"))
                {
                    var blacklistRegex = (string) blacklist.Metadata["BlacklistType"];
                    var regex = new Regex(blacklistRegex);

                    if (regex.IsMatch(path))
                    {
                        return blacklist.Value;
                    }
                }
            }

            return null; 
        }

        /// <summary>
        /// Determines whether the specified path is black listed.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public static bool IsBlacklisted(string path)
        {
            // No attributes are passed to the check.
            return IsBlacklisted(path, 0);
        }

        /// <summary>
        /// Determines whether the specified path is black listed.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="attributes">The attributes.</param>
        /// <returns></returns>
        public static bool IsBlacklisted(string path, ItemAttributes attributes)
        {
            bool isBlacklisted = false;
            foreach (var blacklist in Factory.Blacklists)
            {
                if (blacklist.Metadata.ContainsKey("BlacklistType"))
                {
                    var blacklistRegex = (string) blacklist.Metadata["BlacklistType"];
                    var regex = new Regex(blacklistRegex);

                    if (regex.IsMatch(path))
                    {
                        // Only the first matching plugin is asked; a path that no pattern matches
                        // is never blacklisted.
                        isBlacklisted = blacklist.Value.IsBlacklisted(path, attributes);
                        break;
                    }
                }
            }

            return isBlacklisted;
        }
    }
}
