namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.Runtime.InteropServices;

    #endregion

    /// <summary>
    /// Called by the native engine once for each entry that op listfileswidth lists: the path
    /// (a folder's ends with '\'), its write time as a FILETIME and its size.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ListEntryDelegate([MarshalAs(UnmanagedType.LPWStr)] string name, long modifiedTime, long size);

    /// <summary>
    /// What one native call works on; the native engine (stubs/bckprstc) has the same struct.
    /// Between calls, state travels only here: pdatelist, which a listdates call fills, is
    /// freed by the op none call that follows it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class InData
    {
        public int op;

        /// <summary>
        /// The source folders, one a line, or the single path that a restore or a listing is
        /// for.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string srcfiles;

        /// <summary>
        /// The backup store.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string target;

        /// <summary>
        /// The folder a restore puts the source into; empty restores to the source's own place.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string wrestoretoname;

        /// <summary>
        /// The backup, as an index into the dates listdates gives (oldest first).
        /// </summary>
        public int index;

        public int datelistsize;

        /// <summary>
        /// datelistsize POSIX times (64 bits each, UTC), allocated by the native engine.
        /// </summary>
        public IntPtr pdatelist;

        /// <summary>
        /// The POSIX times of the first and last backup that a cleanup removes.
        /// </summary>
        public uint DeleteBackup_Start;
        public uint DeleteBackup_End;
        public ulong NextBkpSize;

        public BackupRestoreStatus.BackupStartedEventHandler started;
        public BackupRestoreStatus.FileStartedDelegate filestarted;
        public BackupRestoreStatus.ProgressDelegate progress;
        public BackupRestoreStatus.FileEndedDelegate fileended;
        public BackupRestoreStatus.ErrorDelegate error;
        public BackupRestoreStatus.PruningErrorDelegate errorwithdata;
        public BackupRestoreStatus.MessageDelegate message;
        public BackupRestoreStatus.CancelledDelegate cancelled;

        /// <summary>
        /// Set by FileLister for its listing; null otherwise.
        /// </summary>
        public ListEntryDelegate listentry;
    }

    /// <summary>
    /// An InData for one operation, with the status callbacks of BackupRestoreStatus.
    /// </summary>
    public class InDataDisposable : IDisposable
    {
        public InDataDisposable(Operation operation, string[] sources, string target)
            : this(operation, string.Join("\n", sources), target)
        {
        }

        public InDataDisposable(Operation operation, string source, string target)
        {
            InData = new InData
            {
                op = (int)operation,
                srcfiles = source,
                target = target,
                wrestoretoname = string.Empty,
                started = BackupRestoreStatus.BeginJob,
                filestarted = BackupRestoreStatus.FileStarted,
                progress = BackupRestoreStatus.Progress,
                fileended = BackupRestoreStatus.FileEnded,
                error = BackupRestoreStatus.Error,
                errorwithdata = BackupRestoreStatus.ErrorWithData,
                message = BackupRestoreStatus.Message,
                cancelled = BackupRestoreStatus.Cancelled,
            };
        }

        public InData InData { get; private set; }

        /// <summary>
        /// Native memory is freed by the op none call; this lets the InData and its callbacks go.
        /// </summary>
        public void Dispose()
        {
            InData = null;
        }
    }
}
