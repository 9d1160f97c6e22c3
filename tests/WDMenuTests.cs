using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MVVM;
using WDAppPlugin;
using WDMenu.Factories;
using WDMenu.Functions;
using WDNotify.Factories;
using Xunit;

namespace Tests
{
    public class WDMenuTests
    {
        [Fact]
        public void MenuItemsRaisePropertyChangedForThePropertyThatChanged()
        {
            var option = new MenuOption("Open");
            var status = new MenuStatus("Idle");
            var formatted = new MenuStringFormattedOption("3", "{0} files");
            var change = new RecentlyChanged();
            var names = new List<string>();
            foreach (ObservableObject item in new ObservableObject[] { option, status, formatted, change })
                item.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            option.Text = "Close";
            option.IconUri = new Uri("file:///icon.png");
            // Setting an equal URI again raises nothing: IconUri is expected once.
            option.IconUri = new Uri("file:///icon.png");
            // Changing the cap also raises RecentlyChanged, since the list may be cut.
            status.RecentlyChangedMax = 5;
            // Setting the text raises Text and stores it formatted, "4 files".
            formatted.Text = "4";
            // IsDeleted raises its negation IsNotDeleted as well.
            change.IsDeleted = true;

            Assert.Equal(new[] { "Text", "IconUri", "RecentlyChangedMax", "RecentlyChanged", "Text", "IsDeleted", "IsNotDeleted" }, names);
            Assert.Equal("4 files", formatted.Text);
        }

        [Fact]
        public async Task DispatcherNotificationsGoThroughTheContextTheItemWasMadeOn()
        {
            var context = new CountingContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            // An item keeps the context current when it is made, so each of these two is made
            // under a different one.
            SynchronizationContext.SetSynchronizationContext(context);
            var onContext = new RecentlyChanged();
            SynchronizationContext.SetSynchronizationContext(null);
            var withoutContext = new RecentlyChanged();
            // The previous context is put back so the test leaves the thread as it found it.
            SynchronizationContext.SetSynchronizationContext(previous);
            var names = new List<string>();
            onContext.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            withoutContext.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            // Set on another thread, the change goes through the saved context: one Send.
            await Task.Run(() => onContext.Changed = DateTime.Now);
            Assert.Equal(1, context.Sends);
            // Without a saved context the event is raised directly and Send stays at 1.
            await Task.Run(() => withoutContext.IsShareVisible = true);
            Assert.Equal(1, context.Sends);
            Assert.Equal(new[] { "Changed", "IsShareVisible" }, names);
        }

        [Fact]
        public void MenuStatusKeepsRecentChangesNewestFirstWithoutRepeatsUpToTheCap()
        {
            var status = new MenuStatus("Synced");
            Action<string> push = text => status.PushRecentlyChanged(new RecentlyChanged { Text = text, CommandOpenParameter = text });

            // "A" counts as a repeat of "a" ignoring case and is dropped; "a" keeps its spelling
            // and place.
            push("a"); push("b"); push("A"); push("c");
            Assert.Equal(new[] { "c", "b", "a" }, status.RecentlyChanged.Select(r => r.Text));
            push("d");
            // The default cap is three, so the oldest, "a", goes.
            Assert.Equal(new[] { "d", "c", "b" }, status.RecentlyChanged.Select(r => r.Text));

            status.RecentlyChangedMax = 50;
            // The cap is held to 0..20; at 0 the list is emptied.
            Assert.Equal(20, status.RecentlyChangedMax);
            status.RecentlyChangedMax = -4;
            Assert.Equal(0, status.RecentlyChangedMax);
            Assert.Empty(status.RecentlyChanged);
        }

        [Fact]
        public void FactoriesFindTheMenuAndNotifyPluginsInPlugins()
        {
            // Both factories find the test plug-in among the loaded plug-ins.
            Assert.Contains(WDContextMenuFactory.Menus, menu => menu.AppName == "WDMenuTestPlugin");
            Assert.Contains(WDNotifyFactory.GetPlugins(), plugin => plugin.AppName == "WDMenuTestPlugin");
        }

        [Fact]
        public void LogFactoryHandsOutTheHostsLogger()
        {
            var log = new HostLog();
            var settings = new NameValueCollection { { "AppName", "Test" } };
            NameValueCollection passed = null;
            // The host supplies the logger through CreateLoggerFunc and is handed the caller's own
            // settings.
            LogFactory.CreateLoggerFunc = s => { passed = s; return log; };

            Assert.Same(log, LogFactory.CreateLogger(settings));
            Assert.Same(settings, passed);
            // Put back to null so other tests do not get this logger; with no function set,
            // CreateLogger throws NullReferenceException.
            LogFactory.CreateLoggerFunc = null;
            Assert.Throws<NullReferenceException>(() => LogFactory.CreateLogger(settings));
        }

        class CountingContext : SynchronizationContext
        {
            public int Sends;

            /// <summary>
            /// Counts each Send, then runs the callback inline so the event is still raised.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state)
            {
                Sends++;
                base.Send(d, state);
            }
        }

        class HostLog : ILog
        {
            public Dictionary<string, string> PropertyBag => null;
            public void Log(string message, string location = "", Exception exception = null, int stackFrameLevel = 0) { }
            public void LogWarning(string message, string location = "", Exception exception = null, int stackFrameLevel = 0) { }
            public void LogError(string message, string location = "", Exception exception = null, int stackFrameLevel = 0) { }
        }
    }
}
