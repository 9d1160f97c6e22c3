/*
 * Declares a change journal with a cursor and a session. It signals pending changes, notifications
 * and faults through wait handles, and passes changes to a callback either synchronously or as a
 * Task. IJournal2 adds error and item events and watch-folder management.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WDTransport.Functions
{
    public interface IJournal : IDisposable
    {
        string JournalID { get; }

        string Cursor { get; set; }

        WDTransport.Factories.ISession Session { get; }

        AutoResetEvent PendingChangesEvent { get; }

        AutoResetEvent NotifyChangesEvent { get; }

        /// <summary>
        /// The two AutoResetEvent members each release one waiter per Set and then reset
        /// themselves. This ManualResetEvent stays signaled until it is reset, so every waiting
        /// thread sees it.
        /// </summary>
        ManualResetEvent FaultedEvent { get; }

        bool IsValidCursor(string cursor);

        bool StartChangeMonitoring(uint pollPeriodInSeconds);

        bool InitializeForPlayback();

        void NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken);

        Task NotifyChangesAsync(ChangeNotificationHandler callback, CancellationToken cancellationToken);

        uint PollPeriodInSeconds { get; set; }

        int CompareCursor(string cursor);
    }

    public interface IJournal2 : IJournal, IDisposable
    {
        event EventHandler<JournalErrorEventArgs> Error;

        event EventHandler<ItemEventArgs> Changed;

        event EventHandler<ItemEventArgs> Created;

        event EventHandler<ItemEventArgs> Deleted;

        event EventHandler<ItemExtendedEventArgs> Renamed;

        void AddWatchFolder(string path);

        void RemoveWatchFolder(string path);
    }
}
