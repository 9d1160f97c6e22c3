using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using WDTransport.Factories;
using WDTransport.Functions;
using WDTransportOrion.Factories;

namespace WDTransportOrion.Functions
{
    /// <summary>
    /// The changes below the session's folder, read from the device's metadata listing since the
    /// cursor (POSIX seconds as text). The listing cannot tell a new item from a changed one, so
    /// each item that exists comes as created, and each one gone as deleted.
    /// </summary>
    public class OrionJournal : IJournal
    {
        private readonly OrionSession _session;
        private Timer _timer;

        public OrionJournal(OrionSession session)
        {
            _session = session;
            PendingChangesEvent = new AutoResetEvent(false);
            NotifyChangesEvent = new AutoResetEvent(false);
            FaultedEvent = new ManualResetEvent(false);
        }

        public string JournalID
        {
            get { return _session.BasePath; }
        }

        public string Cursor { get; set; }

        public ISession Session
        {
            get { return _session; }
        }

        public AutoResetEvent PendingChangesEvent { get; private set; }

        public AutoResetEvent NotifyChangesEvent { get; private set; }

        public ManualResetEvent FaultedEvent { get; private set; }

        public uint PollPeriodInSeconds { get; set; }

        public bool IsValidCursor(string cursor)
        {
            uint time;
            return uint.TryParse(cursor, out time);
        }

        public int CompareCursor(string cursor)
        {
            return uint.Parse(Cursor).CompareTo(uint.Parse(cursor));
        }

        /// <summary>
        /// Every poll period, signals PendingChangesEvent when there are changes since the cursor;
        /// a failed poll signals FaultedEvent.
        /// </summary>
        public bool StartChangeMonitoring(uint pollPeriodInSeconds)
        {
            PollPeriodInSeconds = pollPeriodInSeconds;
            if (_timer == null)
            {
                _timer = new Timer(state =>
                {
                    try
                    {
                        if (Changes(Listing(), CancellationToken.None).Count > 0)
                        {
                            PendingChangesEvent.Set();
                        }
                    }
                    catch
                    {
                        FaultedEvent.Set();
                    }
                });
            }
            _timer.Change(0, PollPeriodInSeconds * 1000);
            return true;
        }

        /// <summary>
        /// Without a valid cursor, playback starts from the device's present: the cursor becomes
        /// the time of its metadata now.
        /// </summary>
        public bool InitializeForPlayback()
        {
            if (!IsValidCursor(Cursor))
            {
                var listing = Listing();
                listing.Items(null, CancellationToken.None).Dispose();
                Cursor = listing.Cursor;
            }
            return IsValidCursor(Cursor);
        }

        /// <summary>
        /// Hands each change since the cursor to the callback, then moves the cursor past them and
        /// signals NotifyChangesEvent. A failure signals FaultedEvent and is thrown on.
        /// </summary>
        public void NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            try
            {
                var listing = Listing();
                foreach (var item in Changes(listing, cancellationToken))
                {
                    callback(item, item.Exists ? ChangeReasons.FileCreate : ChangeReasons.FileDelete);
                }
                Cursor = listing.Cursor;
                NotifyChangesEvent.Set();
            }
            catch
            {
                FaultedEvent.Set();
                throw;
            }
        }

        public Task NotifyChangesAsync(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => NotifyChanges(callback, cancellationToken), cancellationToken);
        }

        private IItems2<IItem> Listing()
        {
            return ((IFolder2)_session.Folder).ItemsFromCursor(Cursor);
        }

        /// <summary>
        /// The changed folders with the files of each, and the changed files directly in the
        /// session's folder.
        /// </summary>
        private static List<IItem> Changes(IItems2<IItem> listing, CancellationToken cancellationToken)
        {
            var changes = new List<IItem>();
            using (var items = listing.Items(null, cancellationToken))
            {
                while (items.MoveNext())
                {
                    changes.Add(items.Current);
                    if (items.Current is IFolder)
                    {
                        using (var files = listing.Items(items.Current.FullName, cancellationToken))
                        {
                            while (files.MoveNext())
                            {
                                changes.Add(files.Current);
                            }
                        }
                    }
                }
            }
            return changes;
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
            PendingChangesEvent.Dispose();
            NotifyChangesEvent.Dispose();
            FaultedEvent.Dispose();
        }
    }
}
