using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WDLocale
{
    /// <summary>
    /// The string tables of the applications. LoadLocale reads a TMX file that ships beside the
    /// assemblies and keeps, for each tuid, the segment in the current UI culture (or the first one).
    /// </summary>
    public static class LocaleMgr
    {
        private static readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();

        public static string AppName { get; set; }

        /// <summary>
        /// Loads tmxFile into the table of component. appFolder names the application's folder of
        /// the installation, which here is the folder of the assemblies itself.
        /// </summary>
        public static void LoadLocale(string component, string appFolder, string tmxFile)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(LocaleMgr).Assembly.Location), tmxFile);
            XNamespace xml = XNamespace.Xml;
            string culture = CultureInfo.CurrentUICulture.Name;
            var table = new Dictionary<string, string>();
            foreach (XElement tu in XDocument.Load(path).Descendants("tu"))
            {
                var segments = tu.Elements("tuv").ToList();
                XElement tuv = segments.FirstOrDefault(t => string.Equals((string)t.Attribute(xml + "lang"), culture, StringComparison.OrdinalIgnoreCase)) ?? segments.FirstOrDefault();
                if (tuv != null)
                    table[(string)tu.Attribute("tuid")] = (string)tuv.Element("seg");
            }
            lock (_tables)
                _tables[component] = table;
        }
    }
}
