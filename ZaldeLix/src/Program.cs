/*
 * Runs one backup plan as a console process. Main loads the plan named by the first argument and
 * takes a named mutex so the same plan cannot run twice at once. It then checks the target and
 * calls Engine.PerformBackup while static handlers react to the engine's events. The handlers
 * share static state (job size, current file, success and error flags, pruning data). Main's
 * finally block reads that state to decide between reporting completion, saving the schedule and
 * pruning history files, or recording the failure. Console output is redirected to the log early
 * in Main, and event subscriptions are removed at the end.
 */
using System;
using System.Linq;
using System.Threading;
using System.Security;
using System.Security.Principal;
using System.Management;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Specialized;

using ObsaVio.Backup;
using ObsaVio.Backup.Events;
using System.Text.RegularExpressions;

using ManifestDedupEngineDotNet;
using System.Xml.Linq;
using ObsaVio.DevicePlugin;
using WDTransport.Factories;
using ObsaVio.DeviceDiscoveryModel;

namespace ObsaVio.Backup
{
    class Program
    {
        /// <summary>
        /// Total byte count from the engine's start event; OnProgress divides by it and treats 0 as
        /// no progress.
        /// </summary>
        private static long jobSize = 0;
        /// <summary>
        /// Cleared by any reported error, a stop request or a failed pre-check; Main's finally
        /// reads it to choose between completing the job and WriteError.
        /// </summary>
        private static bool Success = true;
        /// <summary>
        /// Set only by per-file errors; makes Main send a backup-failed notice in addition to
        /// saving the error.
        /// </summary>
        private static bool FileCopyErrors = false;
        /// <summary>
        /// Code recorded by OnError; WriteError stores it as an int in the schedule.
        /// </summary>
        private static BackupRestoreStatus.ErrorCode ErrorCode = BackupRestoreStatus.ErrorCode.DedupEngineSucceeded;
        /// <summary>
        /// Null until the first progress event, so the first percentage is always sent.
        /// </summary>
        private static short? lastProgress = null;
        /// <summary>
        /// File the engine is currently copying, as name and size, or null between files; OnError
        /// uses it to attribute per-file errors.
        /// </summary>
        private static Tuple<string, long> CurrentFile = null;
        /// <summary>
        /// One-shot flags: each error category is reported to the plan service at most once per
        /// run, however often the code is raised.
        /// </summary>
        private static bool errorTargetSourceAuthenticationFailedTriggered = false;
        private static bool errorTargetMissingTriggered = false;
        private static bool errorTargetFullTriggered = false;
        private static bool errorTargetLockedTriggered = false;
        private static bool errorEngineInit = false;

        /// <summary>
        /// Pruning details from OnErrorWithData, written out by WriteError only when the final code
        /// is ErrorTargetFullPrune.
        /// </summary>
        private static DateTime _pruningBeginDate;
        private static DateTime _pruningEndDate;
        private static ulong _numberOfFilesBeingDeleted;
        private static ulong _nextBkpSize;
        public static IBackupPlan Plan { get; set; }

        static TextWriter MessageWritter;
        static TextWriter ErrorWritter;

        #region Event Handlers
        private static void OnBackupStarted(long totalSize)
        {
            // Plan must already be loaded, since the job is opened under its ID.
            jobSize = totalSize;
            BackupServices.BackupPlanService.BeginJob(Plan.ID, totalSize);

        }


        private static void OnBackupEnded(string message)
        {
        }

        private static void OnProgress(long backupBytes, long fileBytes)
        {
            // Sends status only when the whole percentage changes: jobSize 200 and backupBytes 50
            // give 25, and 199 of 200 truncates to 99. A zero jobSize gives 0 instead of dividing
            // by zero.
            short progress = (jobSize == 0) ? (short)0 : (short)((100.0 * backupBytes) / jobSize);

            if ((lastProgress == null) || (lastProgress.Value != progress))
            {
                lastProgress = progress;
                BackupServices.BackupPlanService.Status(Plan.ID, backupBytes, fileBytes);
            }
        }

        private static void OnFileStarted(string filename, long fileSize)
        {
            // Publishes the name and size together as one reference swap, so a reader sees either
            // the old pair or the new one.
            Interlocked.Exchange(ref CurrentFile, new Tuple<string, long>(filename, fileSize));
        }

        private static void OnFileEnded()
        {
            Interlocked.Exchange(ref CurrentFile, null);
        }

        private static int OnError(BackupRestoreStatus.ErrorCode code, String message)
        {
            // Exchanging the field with its own value just reads the file in progress, or null
            // between files.
            var lastfile = Interlocked.Exchange(ref CurrentFile, CurrentFile);

            // Every case except success and the per-file default clears Success. ErrorCode changes
            // only on a category's first report, so it ends up holding the most recent newly
            // reported code.
            switch (code)
            {
                case BackupRestoreStatus.ErrorCode.DedupEngineSucceeded :
                    break;
                case BackupRestoreStatus.ErrorCode.ErrorTargetMissing :
                    Success = false;
                    if (errorTargetMissingTriggered == false)
                    {
                        BackupServices.BackupPlanService.TargetIsMissing(Plan.Target.DeviceInfo.Name);
                        ErrorCode = code;
                        errorTargetMissingTriggered = true;
                    }
                    break;
                case BackupRestoreStatus.ErrorCode.DedupEngineInitFailed:
                    Success = false;
                    if (errorEngineInit == false)
                    {
                        BackupServices.BackupPlanService.EngineInitError(Plan.Target.DeviceInfo.Name);
                        ErrorCode = code;
                        errorEngineInit = true;
                    }
                    break;
                // Incomplete target credentials share the missing-target flag and notification, so
                // only one of the two is ever sent.
                case BackupRestoreStatus.ErrorCode.CredTargetDataIncomplete :
                    Success = false;
                    if (errorTargetMissingTriggered == false)
                    {
                        BackupServices.BackupPlanService.TargetIsMissing(Plan.Target.DeviceInfo.Name);
                        ErrorCode = code;
                        errorTargetMissingTriggered = true;
                    }
                    break;
                // Source and target authentication failures share one flag and one notification.
                case BackupRestoreStatus.ErrorCode.CredSourceAuthFailed :
                case BackupRestoreStatus.ErrorCode.CredTargetAuthFailed :
                    Success = false;
                    if (errorTargetSourceAuthenticationFailedTriggered == false)
                    {
                        BackupServices.BackupPlanService.AuthenticationFailed(Plan.Target.DeviceInfo.Name);
                        ErrorCode = code;
                        errorTargetSourceAuthenticationFailedTriggered = true;
                    }
                    break;
                case BackupRestoreStatus.ErrorCode.ErrorTargetLocked:
                    Success = false;
                    if (errorTargetLockedTriggered == false)
                    {
                        BackupServices.BackupPlanService.TargetIsLocked(Plan.Target.DeviceInfo.Name);
                        ErrorCode = code;
                        errorTargetLockedTriggered = true;
                    }
                    break;
                case BackupRestoreStatus.ErrorCode.ErrorTargetFull :
                    Success = false;
                    if (errorTargetFullTriggered == false)
                    {
                        BackupServices.BackupPlanService.TargetIsFull(Plan.Target.DeviceInfo.Name);
                        ErrorCode = code;
                        errorTargetFullTriggered = true;
                    }
                    break;
                // Full and full-with-prune share one flag, so whichever arrives first decides
                // which notification goes out and which code is kept.
                case BackupRestoreStatus.ErrorCode.ErrorTargetFullPrune :
                    Success = false;
                    if (errorTargetFullTriggered == false)
                    {
                        BackupServices.BackupPlanService.TargetIsFullPrune(Plan.Target.DeviceInfo.Name);
                        ErrorCode = code;
                        errorTargetFullTriggered = true;
                    }
                    break;
                // Any other code counts as a per-file error and is written to the errors list with
                // the current file's name and size. When no file is in progress the code is
                // ignored and Success is left as it is.
                default :
                    if (lastfile != null)
                    {
                        Success = false;
                        FileCopyErrors = true;
                        ErrorCode = code;
                        string name = lastfile.Item1;
                        long size = lastfile.Item2;

                        BackupErrors.Write(new BackupError { Name = name, Code = (int)code, Size = size });
                    }
                    break;
            }

            return 0;
        }

        private static int OnErrorWithData(BackupRestoreStatus.ErrorCode code, PruningData pruningData)
        {
            // The pruning figures are saved before delegating to OnError so WriteError finds them;
            // they are overwritten even when the full-target flag stops OnError from recording
            // this code.
            Success = false;

            _pruningBeginDate = pruningData.BeginDate;
            _pruningEndDate = pruningData.EndDate;
            _numberOfFilesBeingDeleted = pruningData.NumberOfFilesBeingDeleted;
            _nextBkpSize = pruningData.NextBkpSize;

            OnError(code, null);

            return 0;
        }

        private static void OnMessage(int code, string message)
        {
            // With a threshold of 3, codes up to 3 are logged and 4 is dropped; the handler is
            // subscribed only when the threshold is above 0.
            if (code <= AppConfig.LogMessages)
            {
                string messageText = String.Format("Message: ({0}) {1}", code, message);

                Logger.Log(messageText, "", null, 0);
            }
        }


        /// <summary>
        /// Handles stop backup events.
        /// </summary>
        private static void OnStopBackup(object state, bool timeOut)
        {
            // Registered for three named handles. Setting the cancel flag marks the job as
            // cancelled in the engine status, and clearing Success makes Main record the run as
            // failed rather than complete.
            BackupRestoreStatus.CancelJob = true;
            Success = false;
        }
        #endregion

        /// <summary>
        /// Records a failed run in the plan's schedule. It loads the schedule, fills in the plan ID
        /// when the stored one is empty, and copies LastBackup and the error code. Pruning data and
        /// a missed-backup time are added only for the full-with-prune code.
        /// </summary>
        private static void WriteError()
        {
            var info = BackupServices.BackupPlanService.LoadSchedule(Plan.ID);

            if (string.IsNullOrEmpty(info.ID))
            {
                info.ID = Plan.ID;
            }

            info.LastBackup = Plan.LastBackup;
            info.ErrorCode = (int)ErrorCode;

            if (BackupRestoreStatus.ErrorCode.ErrorTargetFullPrune == ErrorCode)
            {
                info.PruningBeginDate = _pruningBeginDate;
                info.PruningEndDate = _pruningEndDate;
                info.NumberOfFilesToBePruned = _numberOfFilesBeingDeleted;
                info.NextBkpSize = _nextBkpSize;
                info.MissedBackup = DateTime.Now;
            }

            BackupServices.BackupPlanService.SaveSchedule(info);
        }

        private static IBackupErrors BackupErrors { get; set; }

        private static DateTime? startTime { get; set; }

#region Device Discovery
        public static IDeviceViewModel DeviceViewModel { get; private set; }
        /// <summary>
        /// Checks whether the drive unlock tool is present on the device's virtual CD.
        /// </summary>
        private static Boolean DeviceHasUnlocker(IDASDeviceModel2 device)
        {
            // A null device, an empty virtual CD path or a missing executable all give false.
            return device != null
                && !String.IsNullOrEmpty(device.VirtualCD)
                && File.Exists(Path.Combine(device.VirtualCD, "WD Drive Unlock.exe"));
        }

        /// <summary>
        /// Appends one element named after the WMI class, holding one child per instance named
        /// class plus index (Win32_DiskDriveToDiskPartition0, then 1, and so on). Each child has
        /// one element per requested property. A property that throws is stored with the exception
        /// message as its value, so one bad property does not drop the instance.
        /// </summary>
        private static void GatherSystemInfo(XElement doc, string className, string[] properties)
        {
            ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from " + className);
            XElement result = new XElement(className);
            int i = 0;

            foreach (ManagementObject oReturn in query.Get())
            {
                XElement info = new XElement(className + i++);

                for (int j = 0; j < properties.Length; ++j)
                {

                    try
                    {
                        info.Add(new XElement(properties[j], oReturn[properties[j]]));
                    }
                    catch (Exception e)
                    {
                        info.Add(new XElement(properties[j], e.Message));
                    }
                }

                result.Add(info);
            }

            doc.Add(result);
        }

        /// <summary>
        /// Finds the local disk drive whose unique ID equals the plan target's, passing the two
        /// partition-mapping tables to DASDeviceModel for each Win32_DiskDrive instance. A drive
        /// that fails to build is printed and skipped. Null means no match or a failed query, which
        /// PreBackupCheck treats as a missing target.
        /// </summary>
        private static DASDeviceModel LocalDiscoveryDAS() {
            try {
                string[] logicalDiskToPartitionAttributes = { "Antecedent", "Dependent", "EndingAddress", "StartingAddress" };
                string[] diskDriveToPartitionAttributes = { "Antecedent", "Dependent" };

                XElement systemInfo = new XElement("SystemInfo");
                GatherSystemInfo(systemInfo, "Win32_DiskDriveToDiskPartition", diskDriveToPartitionAttributes);
                GatherSystemInfo(systemInfo, "Win32_LogicalDiskToPartition", logicalDiskToPartitionAttributes);

                ManagementObjectSearcher query = new ManagementObjectSearcher("select * from Win32_DiskDrive");

                foreach (ManagementObject oReturn in query.Get()) {
                    try {
                        DASDeviceModel dasDevice = new DASDeviceModel(oReturn, systemInfo);

                        // String.Compare without options is culture-sensitive and case-sensitive;
                        // the first equal drive is returned.
                        if (String.Compare(dasDevice.DeviceUniqueID, Plan.Target.DeviceInfo.DeviceUniqueID) == 0) {

                            return dasDevice;
                        }
                    }
                    catch (Exception exception) {
                        Console.Error.WriteLine("ZaldeLix.LocalDiscoveryDAS1 : " + exception.Message);
                    }
                }

                return null;
            }
            catch (Exception exception) {
                Console.Error.WriteLine("ZaldeLix.LocalDiscoveryDAS2 : " + exception.Message);
                return null;
            }
        }
#endregion

        /// <summary>
        /// Returns false only for a locked local device, a missing local device, or an exception on
        /// a target path starting with one of the two prefixes checked below; each of these also
        /// reports through OnError. The session is created, and logged in when it supports
        /// authentication, before the local check.
        /// </summary>
        static bool PreBackupCheck(IBackupPlan plan) {
            bool res = true;

            try {
                ISession session = SessionCache.Instance.CreateSession(plan.Target.Path);
                {
                    ISessionAuthentication authSession = session as ISessionAuthentication;

                    if (authSession != null) {
                        authSession.Login();
                    }
                }

                //only check on local volumes
                if (plan.Target.Path.Contains(@"Volume")) {
                    DASDeviceModel dasDevice = LocalDiscoveryDAS();
                    if (dasDevice != null) {
                        IDeviceViewModel viewModel = null;
                        // The lock check runs only when the plugin manager succeeds; its view
                        // model is kept in DeviceViewModel when not null.
                        if (PluginManager.TryCreateDasDeviceViewModel(dasDevice, dasDevice.VendorID, dasDevice.ProductID, out viewModel)) {
                            if (viewModel != null) {
                                DeviceViewModel = viewModel;
                            }

                            // A device that shows no volumes but carries the unlock tool on its
                            // virtual CD counts as locked; without the tool the check passes.
                            if (dasDevice.Volumes.Length == 0) {
                                IDASDeviceModel2 dasDevice2 = dasDevice as IDASDeviceModel2;

                                if (dasDevice2 != null && DeviceHasUnlocker(dasDevice2)) {
                                    OnError(BackupRestoreStatus.ErrorCode.ErrorTargetLocked, "");
                                    Console.WriteLine("Target {0} locked", plan.Target.Path);
                                    Success = false;
                                    res = false;
                                }
                            }
                        }
                    }
                    else {
                        OnError(BackupRestoreStatus.ErrorCode.ErrorTargetMissing, "");
                        Console.WriteLine("Target {0} missing", plan.Target.Path);
                        Success = false;
                        res = false;
                    }
                }
            }
            catch (Exception exception) {
                // Only the first prefix is compared case-insensitively; exceptions on any other
                // target are swallowed and the check passes.
                if (plan.Target.Path.StartsWith("dropbox", StringComparison.OrdinalIgnoreCase) || plan.Target.Path.StartsWith("baidu")) {
                    OnError(BackupRestoreStatus.ErrorCode.CredTargetDataIncomplete, "");
                    res = false;
                    Success = false;
                    Console.Error.WriteLine("CredentialsService.PreBackupCheck : {0}", exception);
                }
            }

            return res;
        }

        /// <summary>
        /// Main method. Checks paramteres and initializes the backup process.
        /// </summary>
        static int Main(string[] args) {
            // Fewer than two arguments ends with exit code 1 before logging is set up, so the
            // usage text goes to the real error stream.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ZaldeLix planid, [unscheduled|scheduled], <backup|restore>");
                return 1;
            }
            // The locale loads before InitializeLogger redirects the console, so any error it
            // prints goes to the real error stream.
            LocaleLoader loader = new LocaleLoader();
            loader.LoadLocale();
            InitializeLogger(args[0]);
            // SubscribeEvents reads AppConfig.LogMessages, whose int.Parse throws on a missing or
            // non-numeric setting, and this call sits outside the try below.
            SubscribeEvents();

            string eventName = null;
            EventWaitHandle eventObject = null;

            try {
                Plan = BackupServices.BackupPlanService.Load(args[0]);

                // Names drop every non-word character and underscore: plan ID "a-b_c" turns
                // "ZaldeLix-a-b_c" into "ZaldeLixabc".
                string szMutexName = Regex.Replace(string.Format("ZaldeLix-{0}", Plan.ID), @"\W|_", "");
                string stopEventName;

                bool init;

                eventName = Regex.Replace(string.Format("ZaldeLix-plan-{0}", Plan.ID), @"\W|_", "");
                // Manual-reset named event, signalled just before the engine starts and reset in
                // the finally after it, even when it throws.
                eventObject = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);

                // init is true only when this call created the mutex; when it already exists this
                // process only prints a message.
                using (Mutex mutex = new Mutex(true, szMutexName, out init)) {
                    if (init) {
                        BackupServices.BackupPlanService.BackupStarted(Plan.Target.DeviceInfo.Name);

                        // Assigning BackupErrors inside the using gives OnError's per-file branch
                        // a writer that is disposed when the run ends.
                        using (var errorsWriter = BackupErrors = BackupServices.BackupPlanService.OpenErrorsWrite(Plan.ID)) {
                            try {
                                // Returning 2 still runs the finally below, so the failure is
                                // saved through WriteError unless an interrupted backup is found.
                                if (!PreBackupCheck(Plan)) {
                                    return 2;
                                }

                                Console.WriteLine("Executing backup plan {0}.", Plan.ID);
                                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                                // Three stop sources share OnStopBackup, each firing at most once:
                                // a per-user event named with the current user's SID, a per-plan
                                // event that also includes the second argument, and a
                                // StopAllBackups handle.
                                EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.ManualReset, string.Format("Backups-{0}-Stop", identity.User.ToString()));
                                ThreadPool.RegisterWaitForSingleObject(handle, OnStopBackup, null, Timeout.Infinite, executeOnlyOnce: true);
                                stopEventName = Regex.Replace(string.Format("ZaldeLixs-{0}-Stop-{1}", Plan.ID, args[1]), @"\W|_", "");
                                EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, stopEventName);
                                ThreadPool.RegisterWaitForSingleObject(waitHandle, OnStopBackup, null, Timeout.Infinite, executeOnlyOnce: true);
                                StopAllBackups stopAll = new StopAllBackups();
                                ThreadPool.RegisterWaitForSingleObject(stopAll, OnStopBackup, null, Timeout.Infinite, executeOnlyOnce: true);
                                startTime = DateTime.Now;

                                try {
                                    eventObject.Set();

                                    BackupServices.BackupPlanService.InitializingJob(Plan.ID);

                                    Engine engine = new Engine();
                                    engine.PerformBackup(Plan.ID);
                                }
                                catch (Exception exception) {
                                    Success = false;
                                    WriteError(exception);
                                }
                                finally {
                                    if (eventObject != null) {
                                        eventObject.Reset();
                                    }
                                }
                            }
                            catch (Exception exception) {
                                WriteError(exception);
                            }
                            finally {
                                // When the plan service finds an interrupted backup, no
                                // completion, failure or schedule update is recorded here.
                                bool found = BackupServices.BackupPlanService.CheckForInterruptedBackup(Plan);

                                if (!found) {

                                    if (Success == true) {

                                        // Success path: closes the job, announces completion,
                                        // clears the schedule's missed backup and error code, then
                                        // prunes old history files on the target.
                                        BackupServices.BackupPlanService.EndJob(Plan.ID, String.Empty);
                                        BackupServices.BackupPlanService.BackupComplete(Plan.Target.DeviceInfo.Name);

                                        var schedule = BackupServices.BackupPlanService.LoadSchedule(Plan.ID);

                                        if (string.IsNullOrEmpty(schedule.ID)) {
                                            schedule.ID = Plan.ID;
                                        }

                                        schedule.Schedule = Plan.Schedule;
                                        schedule.MissedBackup = null;
                                        schedule.ErrorCode = 0;

                                        BackupServices.BackupPlanService.SaveSchedule(schedule);

                                        CDeleteOldHistoryFiles historyCleaner = new CDeleteOldHistoryFiles(Plan.Target.Path);

                                        historyCleaner.ProcessDeletingFiles();

                                    }
                                    else {
                                        WriteError();
                                    }

                                    // Per-file errors also send a failure notice, on top of the
                                    // WriteError above.
                                    if (FileCopyErrors) {
                                        BackupServices.BackupPlanService.BackupFailed(Plan.Target.DeviceInfo.Name);
                                    }
                                }


                                if (Logger != null) {
                                    Logger.FlushLog();
                                }

                                Console.WriteLine("Finished backup plan {0}.", Plan.ID);
                            }
                        }   // using(errors writer)
                    }
                    else {
                        Console.WriteLine("Backup plan {0} already in progress or trying to restore.", Plan.ID);
                    }
                }
            }
            catch (Exception exception) {
                WriteError(exception);
            }
            finally {
                UnscubscribeEvents();
                // Every run that gets past the argument check, including one refused by the mutex,
                // waits 15 seconds before exiting.
                Thread.Sleep(15000);
            }

            // Exit code is 0 even when the backup failed; only a usage error (1) and a failed
            // pre-check (2) differ.
            return 0;
        }

        private static void WriteError(Exception exception) {
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine(exception.StackTrace);
        }

        /// <summary>
        /// Handlers stay attached until Main's final finally. MessageEvent is hooked only when the
        /// configured threshold is above 0, and UnscubscribeEvents checks the same value.
        /// </summary>
        private static void SubscribeEvents()
        {
            Console.WriteLine("Subscribing to engine events");
            BackupRestoreStatus.BackupStartedEvent += new BackupRestoreStatus.BackupStartedEventHandler(OnBackupStarted);
            BackupRestoreStatus.BackupEndedEvent += new BackupRestoreStatus.BackupEndedDelegate(OnBackupEnded);
            BackupRestoreStatus.ProgressEvent += OnProgress;
            BackupRestoreStatus.ErrorEvent += OnError;
            BackupRestoreStatus.FileStartedEvent += OnFileStarted;
            BackupRestoreStatus.FileEndedEvent += OnFileEnded;
            BackupRestoreStatus.ErrorWithDataEvent += OnErrorWithData;


            if (AppConfig.LogMessages > 0)
            {
                BackupRestoreStatus.MessageEvent += OnMessage;
            }
        }

        private static void UnscubscribeEvents()
        {
            Console.WriteLine("Unsubscribing to engine events");
            BackupRestoreStatus.BackupStartedEvent -= new BackupRestoreStatus.BackupStartedEventHandler(OnBackupStarted);
            BackupRestoreStatus.BackupEndedEvent -= new BackupRestoreStatus.BackupEndedDelegate(OnBackupEnded);
            BackupRestoreStatus.ProgressEvent -= OnProgress;
            BackupRestoreStatus.ErrorEvent -= OnError;
            BackupRestoreStatus.FileStartedEvent -= OnFileStarted;
            BackupRestoreStatus.FileEndedEvent -= OnFileEnded;
            BackupRestoreStatus.ErrorWithDataEvent -= OnErrorWithData;

            if (AppConfig.LogMessages > 0)
            {
                BackupRestoreStatus.MessageEvent -= OnMessage;
            }
        }

        public static WDLog.Logger Logger { get; set; }

        static void InitializeLogger(string ID)
        {
            // Creates a log named after the plan ID and writes the assembly's file version. It
            // then replaces Console.Out and Console.Error with writers that forward each line to
            // Log and LogError, so later console output in this program goes to the log.
            Logger = new WDLog.Logger(
            new NameValueCollection
            {
                {"AppName", System.IO.Path.Combine("WD Backup", Environment.UserName)},
                {"LogType", "txt"},
                {"LogFileName", ID + ".log"},
                {"LogFileMaxSize", "16"}
            });
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
                    Logger.Log(string.Format("Backup version: {0}",fvi.FileVersion.ToString()), "", null, 0);

                    MessageWritter = new ConsoleStreamWriter(Logger.Log);
                    ErrorWritter = new ConsoleStreamWriter(Logger.LogError);

                    Console.SetOut(MessageWritter);
                    Console.SetError(ErrorWritter);
                }
            }

        }

        private static void DoAnalytics(string unscheduled)
        {
        }

        class LocaleLoader
        {
            internal void LoadLocale()
            {
                // Failures are printed and swallowed, so a locale that fails to load does not stop
                // the backup.
                try
                {
                    WDLocale.LocaleMgr.AppName = "ZaldeLix";
                    WDLocale.LocaleMgr.LoadLocale("WDUtilities", "WD Backup", "WDUtilities.tmx");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }
    }
}
