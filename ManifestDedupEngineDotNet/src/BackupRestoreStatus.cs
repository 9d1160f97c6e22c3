namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.Runtime.InteropServices;

    using WDTransport.Functions;

    #endregion

    /// <summary>
    /// The status of the running job, reported by the native engine through the callbacks that
    /// InDataDisposable puts in InData, and by Engine itself; subscribers get it as events.
    /// </summary>
    public static class BackupRestoreStatus
    {
        #region Types

        /// <summary>
        /// The values are stored in the plan's errors and schedule, so they must not change. The
        /// upper-case names are the ones the engine raises; each is the same value as the case
        /// that handles it.
        /// </summary>
        public enum ErrorCode
        {
            DedupEngineSucceeded = 0,
            DedupEngineInitFailed = 1,
            ErrorTargetMissing = 2,
            ErrorTargetFull = 3,
            ErrorTargetFullPrune = 4,
            ErrorTargetLocked = 5,
            CredTargetDataIncomplete = 6,
            CredSourceAuthFailed = 7,
            CredTargetAuthFailed = 8,

            // Per-file errors: the file in progress could not be read or written.
            ErrorFileRead = 9,
            ErrorFileWrite = 10,

            ERROR_TARGET_MISSING = ErrorTargetMissing,
            ERROR_TARGET_MISSING_CLOUD = ErrorTargetMissing,
            ERROR_TARGET_FULL = ErrorTargetFull,
        }

        public enum FileOp
        {
            NOTHING = 0,
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void BackupStartedEventHandler(long totalSize);

        public delegate void BackupEndedDelegate(string message);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProgressDelegate(long backupBytes, long fileBytes);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FileStartedDelegate([MarshalAs(UnmanagedType.LPWStr)] string filename, long fileSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FileEndedDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int ErrorDelegate(ErrorCode code, [MarshalAs(UnmanagedType.LPWStr)] string message);

        public delegate int ErrorWithDataDelegate(ErrorCode code, PruningData pruningData);

        /// <summary>
        /// How the native engine raises ErrorWithDataEvent: the first and last backup a cleanup
        /// removes (POSIX times), the files they hold and the size the next backup needs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int PruningErrorDelegate(ErrorCode code, uint beginDate, uint endDate, ulong numberOfFiles, ulong nextBkpSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MessageDelegate(int code, [MarshalAs(UnmanagedType.LPWStr)] string message);

        /// <summary>
        /// Asked by the native engine between files: non-zero stops the job.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CancelledDelegate();

        #endregion

        #region Events

        public static event BackupStartedEventHandler BackupStartedEvent;
        public static event BackupEndedDelegate BackupEndedEvent;
        public static event ProgressDelegate ProgressEvent;
        public static event FileStartedDelegate FileStartedEvent;
        public static event FileEndedDelegate FileEndedEvent;
        public static event ErrorDelegate ErrorEvent;
        public static event ErrorWithDataDelegate ErrorWithDataEvent;
        public static event MessageDelegate MessageEvent;

        #endregion

        #region Properties

        /// <summary>
        /// Set to stop the job; the native engine stops before the next file. EndJob clears it.
        /// </summary>
        public static bool CancelJob { get; set; }

        public static FileOp JobStatus { get; set; }

        #endregion

        #region Methods

        public static void BeginJob(long totalSize)
        {
            var handler = BackupStartedEvent;
            if (handler != null)
            {
                handler(totalSize);
            }
        }

        /// <summary>
        /// The job has ended: a cancelled one no longer stops the next.
        /// </summary>
        public static void EndJob(string message)
        {
            CancelJob = false;

            var handler = BackupEndedEvent;
            if (handler != null)
            {
                handler(message);
            }
        }

        /// <summary>
        /// Returns what the handler returns, 0 when there is none.
        /// </summary>
        public static int Error(ErrorCode code, string message)
        {
            var handler = ErrorEvent;
            return handler == null ? 0 : handler(code, message);
        }

        /// <summary>
        /// Returns what the handler returns, 0 when there is none. The dates are given in local
        /// time, as Engine.ListDates gives them.
        /// </summary>
        internal static int ErrorWithData(ErrorCode code, uint beginDate, uint endDate, ulong numberOfFiles, ulong nextBkpSize)
        {
            var handler = ErrorWithDataEvent;
            return handler == null ? 0 : handler(code, new PruningData
            {
                BeginDate = ((DateTime)new PosixDateTime(beginDate)).ToLocalTime(),
                EndDate = ((DateTime)new PosixDateTime(endDate)).ToLocalTime(),
                NumberOfFilesBeingDeleted = numberOfFiles,
                NextBkpSize = nextBkpSize,
            });
        }

        public static void Message(int code, string message)
        {
            var handler = MessageEvent;
            if (handler != null)
            {
                handler(code, message);
            }
        }

        internal static void Progress(long backupBytes, long fileBytes)
        {
            var handler = ProgressEvent;
            if (handler != null)
            {
                handler(backupBytes, fileBytes);
            }
        }

        internal static void FileStarted(string filename, long fileSize)
        {
            var handler = FileStartedEvent;
            if (handler != null)
            {
                handler(filename, fileSize);
            }
        }

        internal static void FileEnded()
        {
            var handler = FileEndedEvent;
            if (handler != null)
            {
                handler();
            }
        }

        internal static int Cancelled()
        {
            return CancelJob ? 1 : 0;
        }

        #endregion
    }

    /// <summary>
    /// The backups a disk cleanup removes (from BeginDate to EndDate, NumberOfFilesBeingDeleted
    /// files) and the space the next backup needs.
    /// </summary>
    public class PruningData
    {
        public DateTime BeginDate { get; set; }
        public DateTime EndDate { get; set; }
        public ulong NumberOfFilesBeingDeleted { get; set; }
        public ulong NextBkpSize { get; set; }
    }
}
