using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WDMenu.Factories;
using WDMenu.Functions;
using WDNotify.Factories;
using WDNotify.Functions;

namespace WDMenuTestPlugin
{
    // One menu, and one notification that Notify raises (the plug-in is its own notification).
    public class TestPlugin : IWDMenu, IWDNotify, IWDNotification
    {
        public string AppName => "WDMenuTestPlugin";
        /// <summary>
        /// A menu with a submenu, a separator and a status line.
        /// </summary>
        public IEnumerable<IMenuItem> MenuItems => new IMenuItem[] { new MenuOption("Open", new[] { new MenuOption("Recent") }), new MenuSeparator(), new MenuStatus("Idle") };
        public void DoDefaultAction() { }
        /// <summary>
        /// Nothing here sets MenuChanged, so the menu never reports a change.
        /// </summary>
        public AutoResetEvent MenuChanged { get; } = new AutoResetEvent(false);
        public string LaunchCommandArgument => "--test";

        public string Locale { get; set; }
        public string[] GetSupportedLocales() => new[] { "en-US" };
        /// <summary>
        /// The callback runs on a thread-pool task and gets the plug-in itself as the notification.
        /// </summary>
        public Task Notify(NotifyHandler callback, CancellationToken cancellationToken) => Task.Run(() => callback(this));
        public Task NotifyUpdate(NotifyHandler callback, CancellationToken cancellationToken) => Task.FromResult(0);
        /// <summary>
        /// Only ID "1" finds the notification; any other ID gets null.
        /// </summary>
        public IWDNotification GetNotification(string id) => id == ID ? this : null;
        public void ExternalNotification(string[] parameters) { }
        public void NotificationRemoved(IWDNotification notification) { }

        public string Category => "Test";
        public string Type => "Info";
        public string ID => "1";
        public string Name => "Test notification";
        public string Description => "Raised by the test plug-in";
        public Uri NotificationImage => null;
        public BalloonTipIcon BalloonTipIcon => BalloonTipIcon.Info;
        public string Color => null;
        /// <summary>
        /// Read anew on each call, so two reads can differ.
        /// </summary>
        public DateTime Time => DateTime.Now;
        public bool IsEnabled => true;
        public bool IsVisible => true;
        public bool Persist => false;
        public IWDNotificationAction Action => null;

        public Dictionary<string, string> PropertyBag => null;
        public void Dispose() { }
    }
}
