/*
 * Runs a console host for the menu and notification plug-ins. Main first installs the host's
 * logger, locale and update factories (HostLog, HostLocale, HostUpdate). It then walks each loaded
 * menu's item tree through the recursive PrintItems. Finally it starts a notify and an
 * update-notify request on every notification plug-in, each printing what it raises through
 * PrintNotification. All those requests share one cancellation source, which is cancelled once the
 * wait ends, whether they finished, timed out or failed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WDAppPlugin;
using WDLocale;
using WDLog;
using WDMenu.Factories;
using WDMenu.Functions;
using WDNotify.Factories;
using WDNotify.Functions;

namespace WDMenuHost
{
    /// <summary>
    /// Does the host's part for the plug-ins: hands them its logger, locale and update checker, loads
    /// the menu and notification plug-ins from Plugins/ beside WDMenu.dll, prints each menu's items
    /// and the notifications the plug-ins raise within the given seconds (default 5).
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The hooks are assigned ahead of both plug-in enumerations below, so the factories
            // already return the host's classes when plug-ins are loaded.
            LogFactory.CreateLoggerFunc = settings => new HostLog(settings);
            LocaleFactory.CreateLocaleFunc = settings => new HostLocale(settings);
            UpdateFactory.CreateUpdateFunc = () => new HostUpdate();

            Console.WriteLine("Plug-ins in " + WDMenu.Factories.BasePath.PluginsPath);
            foreach (IWDMenu menu in WDContextMenuFactory.Menus)
            {
                Console.WriteLine("Menu of " + menu.AppName);
                PrintItems(menu.MenuItems, "  ");
            }

            var cancel = new CancellationTokenSource();
            // Each plug-in contributes two tasks, Notify and NotifyUpdate, both given the same
            // callback and token; with two plug-ins the array holds four tasks.
            Task[] requests = WDNotifyFactory.GetPlugins()
                .SelectMany(plugin => new[] { plugin.Notify(PrintNotification, cancel.Token), plugin.NotifyUpdate(PrintNotification, cancel.Token) })
                .ToArray();
            try
            {
                // Waits up to args[0] seconds ("10" gives 10 s, no argument 5 s); a non-numeric
                // argument makes int.Parse throw a FormatException that is not caught. On timeout
                // WaitAll returns false, which is ignored, so unfinished requests carry on until
                // cancelled.
                Task.WaitAll(requests, TimeSpan.FromSeconds(args.Length > 0 ? int.Parse(args[0]) : 5));
            }
            catch (AggregateException e)
            {
                // Only the first inner exception is reported, even if several requests faulted or
                // were cancelled.
                Console.WriteLine("A notification request failed: " + e.InnerException.Message);
            }
            // Signals every request to stop; Main returns right after without waiting for the
            // tasks to see it.
            cancel.Cancel();
        }

        /// <summary>
        /// Prints depth first, two more spaces of indent per level. Only items whose IsVisible is
        /// exactly false are skipped. A separator prints a dash line, and anything that is not an
        /// IMenuOption stops there. An option prints its text, marked when disabled, then its
        /// recently changed entries one level deeper, then its children by recursion.
        /// </summary>
        static void PrintItems(IEnumerable<IMenuItem> items, string indent)
        {
            foreach (IMenuItem item in items.Where(i => i.IsVisible != false))
            {
                var option = item as IMenuOption;
                var status = item as IMenuStatus;
                if (item is IMenuSeparator)
                    Console.WriteLine(indent + "----");
                if (option == null)
                    continue;
                Console.WriteLine(indent + option.Text + (option.IsEnabled ? "" : " (disabled)"));
                if (status != null)
                    foreach (IRecentlyChanged change in status.RecentlyChanged)
                        Console.WriteLine(indent + "  * " + change.Text);
                PrintItems(option.Children, indent + "  ");
            }
        }

        static void PrintNotification(IWDNotification notification)
        {
            Console.WriteLine("Notification from {0} [{1}]: {2} - {3}", notification.AppName, notification.BalloonTipIcon, notification.Name, notification.Description);
        }
    }

    /// <summary>The host's logger: WDLog.Logger with the plug-in's settings (AppName, LogFileName, LogFileMaxSize).</summary>
    class HostLog : ILog
    {
        private readonly Logger _logger;

        public HostLog(NameValueCollection settings) { _logger = new Logger(settings); }

        public Dictionary<string, string> PropertyBag { get { return null; } }

        /// <summary>
        /// stackFrameLevel is accepted but never forwarded; a warning goes through the plain Log
        /// call with a "Warning: " prefix, and only errors use LogError.
        /// </summary>
        public void Log(string message, string location = "", Exception exception = null, int stackFrameLevel = 0) { _logger.Log(message, location, exception); }

        public void LogWarning(string message, string location = "", Exception exception = null, int stackFrameLevel = 0) { _logger.Log("Warning: " + message, location, exception); }

        public void LogError(string message, string location = "", Exception exception = null, int stackFrameLevel = 0) { _logger.LogError(message, location, exception); }
    }

    /// <summary>
    /// The host's locale: string tables loaded by WDLocale.LocaleMgr from TMX files, cultures and
    /// regions from .NET; the folders come from the settings keys common.localeFolder,
    /// common.localeAppFolder and common.localeCulture.
    /// </summary>
    class HostLocale : ILocale
    {
        private readonly NameValueCollection _settings;

        public HostLocale(NameValueCollection settings)
        {
            _settings = settings;
            // An explicit common.localeCulture wins, else the current UI culture's name such as
            // "en-US"; CultureFolder returns the same name, so this also picks the per-culture
            // folder.
            CultureName = settings["common.localeCulture"] ?? CultureInfo.CurrentUICulture.Name;
        }

        public Dictionary<string, string> PropertyBag { get { return null; } }
        /// <summary>
        /// A missing key gives "", which Path.Combine drops: with localeFolder "/loc", appFolder
        /// "menu" and culture "de-DE", CommonLocaleAppCultureFolder is "/loc/menu/de-DE", and with
        /// no localeFolder it is "menu/de-DE".
        /// </summary>
        public string CommonLocaleFolder { get { return _settings["common.localeFolder"] ?? ""; } }
        public string CommonLocaleAppFolder { get { return _settings["common.localeAppFolder"] ?? ""; } }
        public string CommonLocaleAppFilePath { get { return Path.Combine(CommonLocaleFolder, CommonLocaleAppFolder); } }
        public string CommonLocaleAppCultureFolder { get { return Path.Combine(CommonLocaleAppFilePath, CultureFolder); } }
        public string CultureName { get; set; }
        public string CultureFolder { get { return CultureName; } }
        public string ThreeLetterCode { get { return new CultureInfo(CultureName).ThreeLetterWindowsLanguageName; } }
        public string GetCultureName(string name) { return new CultureInfo(name).Name; }
        /// <summary>
        /// Searches specific cultures only; First throws InvalidOperationException when none has
        /// the given three-letter name.
        /// </summary>
        public string ConvertThreeLetterWindowsLanguageName(string name) { return GetCultures().First(c => c.ThreeLetterWindowsLanguageName == name).Name; }
        public CultureInfo[] GetCultures() { return CultureInfo.GetCultures(CultureTypes.SpecificCultures); }
        public string FontFamily { get { throw new NotSupportedException("The example host has no fonts."); } }
        public int UserGeoID { get { return RegionInfo.CurrentRegion.GeoId; } }
        public string FriendlyCountryName { get { return RegionInfo.CurrentRegion.DisplayName; } }
        public bool IsLastKeyFound { get; private set; }

        /// <summary>
        /// The XML is written to a new temporary file and loaded through the file-path overload, so
        /// it shares that method's result.
        /// </summary>
        public bool AddLocaleFromXmlString(string tmxXml, string appName = "Default")
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, tmxXml);
            return AddLocaleFromXmlFile(file, appName);
        }

        public bool AddLocaleFromXmlFile(string tmxXml, string appName = "Default")
        {
            // The argument is used as a file path. The result is always true; a load failure can
            // only surface as an exception.
            LocaleMgr.LoadLocale(appName, CommonLocaleAppFolder, tmxXml);
            return true;
        }

        public string LookupString(string tuid, string appName = "Default")
        {
            // appName is ignored. A key counts as found only when the text differs from it, so a
            // string whose text equals its own key is also reported as not found.
            string text = LocaleMgr.LookupString(tuid);
            IsLastKeyFound = text != tuid;
            return text;
        }

        public string LookupString(string tuid, string locale, string appName = "Default")
        {
            throw new NotSupportedException("The example host keeps the strings of one locale only.");
        }
    }

    /// <summary>The host's update checker: the example host has no update source, so nothing newer is known.</summary>
    class HostUpdate : IUpdate
    {
        public Dictionary<string, string> PropertyBag { get { return null; } }

        /// <summary>
        /// Never reports an update: availableVersion echoes the version asked about.
        /// </summary>
        public bool IsUpdateAvailable(string swid, string version, out string availableVersion)
        {
            availableVersion = version;
            return false;
        }

        public void PresentUpdateDialog(string title, string swid, string version)
        {
            Console.WriteLine("{0}: {1} {2} is the latest version known.", title, swid, version);
        }
    }
}
