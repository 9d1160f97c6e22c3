/*
 * Runs backup, restore, listing, disk cleanup, consistency and prune jobs by filling an
 * InDataDisposable with an Operation and paths and passing it with a FileIO to the native entry
 * abskdop. Each job follows the same order: set the static BackupPlan or RestorePlan, choose
 * FileIO from the target session, build InData, call abskdop, and run Cleanup in a finally block.
 * Cleanup makes one more abskdop call with Operation.none, disposes InData and every IDisposable
 * handle context, and clears the session and transport caches. The plans are static and shared
 * with ExceptionHandler through CheckIfTargetMissing. Several jobs lock on the instance and end
 * with BackupRestoreStatus.EndJob.
 */
namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using ObsaVio.Backup;
    using ObsaVio.Backup.BackupServices;

    using WDTransport;
    using WDTransport.Factories;
    using WDTransport.Functions;
    using ObsaVio.Backup.Interfaces;

    #endregion

    /// <summary>
    /// Unmanaged to Managed interface.
    /// </summary>
    public class Engine : IDisposable
    {
        #region Interop

        /// <summary>
        /// Cdecl entry point; InData is marshalled in and out, so fields that the native code sets,
        /// such as datelistsize and pdatelist, can be read after the call.
        /// </summary>
        [DllImport("bckprstc.dll", EntryPoint = "abskdop", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int abskdop([In, Out]InData inData, [In]FileIO fileSystem);

        #endregion

        #region Public Methods

        /// <summary>
        /// In Place Backup Function
        /// </summary>
        public void PerformBackup(string planID)
        {
            // Stores the loaded plan in the static BackupPlan, which the parameterless overload
            // reads.
            BackupPlan = ObsaVio.Backup.BackupServices.BackupPlanService.Load(planID);
            PerformBackup();
        }

        /// <summary>
        /// In Place Backup Function
        /// </summary>
        public void PerformBackup()
        {
            IJobStatus jobStatus = null;

            #region Parameter Checking

            jobStatus = FileBasedJobStatus.CreateBackupJob(BackupPlan);
            jobStatus.Start();

            if (BackupPlan == null)
            {
                throw new Exception("bad");
            }

            #endregion // Parameter Checking

            #region Error Free Parameters

            using (FileErrorAnalytics errorAnalytics = new FileErrorAnalytics())
            {
                // If a disk cleanup is still recorded as in progress, ForceConsistency runs first.
                // It completes its own Cleanup and EndJob before this backup builds its InData.
                CheckIfNeedToForceConsistency(BackupPlan);

                string[] includedFolders = BackupPlan.IncludedPaths.ToArray();

                // Turns on snapshots for the session of every source folder before the native call
                // reads them.
                UseSnapshot(includedFolders);

                // A missing target is reported and sets CancelJob instead of throwing, so
                // execution continues to the native call.
                CheckIfTargetMissing(BackupPlan);
                DetermineFileIO(BackupPlan.Target.Path);

                InData = new InDataDisposable(Operation.pruneAndBackup, includedFolders, BackupPlan.Target.Path);

                try
                {
                    BackupRestoreStatus.BackupStartedEvent += OnBackupStarted;
                    BackupRestoreStatus.JobStatus = BackupRestoreStatus.FileOp.NOTHING;
                    WDTransportFileIO.BackupPlan = BackupPlan;
                    abskdop(InData.InData, FileIO);
                    // The job is marked finished only when abskdop returns without throwing; its
                    // return value is not checked here.
                    jobStatus.Finish();
                }
                finally
                {
                    // Cleanup runs first and uses InData; the handler is then detached and the job
                    // ended, even when the native call throws.
                    Cleanup();
                    BackupRestoreStatus.BackupStartedEvent -= OnBackupStarted;
                    BackupRestoreStatus.EndJob("Backup Ended");
                }
            }

            #endregion
        }

        /// <summary>
        /// Restore Function
        /// </summary>
        public void PerformRestore(IRestorePlan plan)
        {
            try
            {
                // Set before anything else, because GetRestoreSourcePaths reads the static
                // RestorePlan rather than a parameter.
                RestorePlan = plan;
                // Runs a separate listing pass with its own InData and Cleanup, and starts the
                // status job with the total size of the included files.
                List<FileData> baseFolders = ListBaseFolders(RestorePlan);

                JobEnded = false;

                List<string> restorePaths = GetRestoreSourcePaths(baseFolders);

                DetermineFileIO(RestorePlan.BackupStorePath);

                foreach (string sourcePath in restorePaths)
                {
                    // The source is left empty here and set per path on the next line; each path
                    // gets a new InData because Cleanup disposes the previous one.
                    InData = new InDataDisposable(Operation.restore, string.Empty, RestorePlan.BackupStorePath);

                    try
                    {
                        InData.InData.srcfiles = sourcePath;
                        InData.InData.wrestoretoname = DetermineRestoreToPath(RestorePlan, sourcePath);
                        // BackupDateIndex picks which backup version is restored.
                        InData.InData.index = RestorePlan.BackupDateIndex;
                        BackupRestoreStatus.JobStatus = BackupRestoreStatus.FileOp.NOTHING;
                        abskdop(InData.InData, FileIO);
                    }
                    finally
                    {
                        Cleanup();
                    }
                }
            }
            finally
            {
                // Cleared even when a restore fails, so a later job does not see this plan.
                RestorePlan = null;
                BackupRestoreStatus.EndJob("ENDED");
            }
        }

        /// <summary>
        /// Restore Function
        /// </summary>
        public void PerformRestore(IBackupPlan plan, int index, string restoreFolder)
        {
            try
            {
                // One restore per included path; an exception stops the remaining paths, but
                // EndJob still runs once.
                foreach (string path in plan.IncludedPaths)
                {
                    PerformRestore(plan, index, path, restoreFolder);
                }
            }
            finally
            {
                BackupRestoreStatus.EndJob("ENDED");
            }
        }

        /// <summary>
        /// Restore Function for a single included path.
        /// </summary>
        public void PerformRestore(IBackupPlan plan, int index, string path, string restoreFolder)
        {
            // Sets the static BackupPlan, which later error handling reads through
            // CheckIfTargetMissing().
            BackupPlan = plan;
            DetermineFileIO(BackupPlan.Target.Path);

            InData = new InDataDisposable(Operation.restore, path, BackupPlan.Target.Path);

            try
            {
                InData.InData.wrestoretoname = restoreFolder;
                InData.InData.index = index;

                BackupRestoreStatus.JobStatus = BackupRestoreStatus.FileOp.NOTHING;
                abskdop(InData.InData, FileIO);
            }
            finally
            {
                Cleanup();
            }
        }

        #region DiskCleanup Communication

        /// <summary>
        /// List the backup dates.
        /// </summary>
        public List<DateTime> ListDates(IBackupPlan plan)
        {
            lock (this)
            {
                List<DateTime> dates = new List<DateTime>();
                BackupPlan = plan;

                string[] includedFolders = BackupPlan.IncludedPaths.ToArray();

                DetermineFileIO(BackupPlan.Target.Path);

                InData = new InDataDisposable(Operation.listdates, includedFolders, BackupPlan.Target.Path);

                try
                {
                    InData.InData.op = (int)Operation.listdates;
                    BackupRestoreStatus.JobStatus = BackupRestoreStatus.FileOp.NOTHING;
                    abskdop(InData.InData, FileIO);

                    if (InData.InData.datelistsize > 0)
                    {
                        // datelistsize is the count of entries at the native pointer pdatelist.
                        long[] posixTimes = new long[InData.InData.datelistsize];

                        // Copied before the finally block, because Cleanup disposes InData and the
                        // native list with it.
                        Marshal.Copy(InData.InData.pdatelist, posixTimes, 0, InData.InData.datelistsize);

                        foreach (long posixTime in posixTimes)
                        {
                            // Each value is cast to uint and converted through PosixDateTime, then
                            // shown in local time.
                            DateTime posix = new PosixDateTime((uint)posixTime);
                            dates.Add(posix.ToLocalTime());
                        }
                    }
                }
                finally
                {
                    Cleanup();
                }

                return dates;
            }
        }

        /// <summary>
        /// List Files
        /// </summary>
        public FileLister GetFileLister(IBackupPlan plan, int index)
        {
            lock (this)
            {
                // FileLister takes the InData, and this call returns that lister to the caller.
                try
                {
                    DetermineFileIO(plan.Target.Path);

                    InData = new InDataDisposable(Operation.listfileswidth, string.Empty, plan.Target.Path);

                    InData.InData.index = index;

                    FolderContents contents = new FolderContents();
                    FileLister lister = new FileLister(InData, FileIO, contents);

                    // The lister keeps this InData, so Cleanup below must not free it.
                    InData = null;
                    return lister;
                }
                catch (Exception e)
                {
                    // Errors go to ExceptionHandler, which checks for a full disk and a missing
                    // target, and the caller gets null; Cleanup then frees an InData that was
                    // created before the failure.
                    ExceptionHandler.Handle(e);
                    return null;
                }
                finally
                {
                    Cleanup();
                }
            }
        }

		/// <summary>
		/// Start the disk cleanup process. 
		/// This should call back with status updates through the backup status object.
		/// </summary>
		public void StartDiskCleanup(IBackupPlan plan, PruningData pruningData)
        {
            lock (this)
            {
                string[] includedFolders;
                IJobStatus jobStatus;

                // Runs before BackupPlan is assigned; the lock on this instance is reentrant, so
                // the nested lock in PerformOperation does not block.
                CheckIfNeedToForceConsistency(plan);
                BackupPlan = plan;

                includedFolders = BackupPlan.IncludedPaths.ToArray();

                CheckIfTargetMissing(BackupPlan);

                DetermineFileIO(BackupPlan.Target.Path);

                InData = new InDataDisposable(Operation.startDiskCleanup, includedFolders, BackupPlan.Target.Path);
                try
                {
                    // The pruning range and next backup size are passed as POSIX times converted
                    // through PosixDateTime.
                    InData.InData.DeleteBackup_Start = (uint)new PosixDateTime(pruningData.BeginDate);
                    InData.InData.DeleteBackup_End = (uint)new PosixDateTime(pruningData.EndDate);
                    InData.InData.NextBkpSize = pruningData.NextBkpSize;

					BackupRestoreStatus.BackupStartedEvent += OnBackupStarted;
                    BackupRestoreStatus.JobStatus = BackupRestoreStatus.FileOp.NOTHING;

					jobStatus = FileBasedJobStatus.CreateDiskCleanupJob(plan);
					jobStatus.Start();

					// The cleanup job is finished only on a zero return. Otherwise it stays in
					// progress, and the next backup or cleanup sees that through
					// CheckIfNeedToForceConsistency and forces consistency first.
					if (abskdop(InData.InData, FileIO) == 0)
					{
						jobStatus.Finish();
					}
				}
                finally
                {
                    Cleanup();
                    BackupRestoreStatus.BackupStartedEvent -= OnBackupStarted;
                    BackupRestoreStatus.EndJob("StartDiskCleanup Ended");
                }
            }
        }

        /// <summary>
        /// Force Consistency Function
        /// </summary>
        public void ForceConsistency(IBackupPlan plan)
        {
            // Runs through PerformOperation, which does not call CheckIfNeedToForceConsistency, so
            // forcing consistency cannot trigger itself.
            PerformOperation(plan, Operation.forceConsistency, "ForceConsistency");
        }

        /// <summary>
        /// Prune
        /// </summary>
        public void Prune(IBackupPlan plan)
        {
            // Unlike the other jobs, this one takes no lock, checks no target and reports no job
            // status.
            BackupPlan = plan;

            DetermineFileIO(BackupPlan.Target.Path);

            InData = new InDataDisposable(Operation.prune, string.Empty, BackupPlan.Target.Path);
            try
            {
                abskdop(InData.InData, FileIO);
            }
            finally
            {
                Cleanup();
            }
        }

        #endregion

        #endregion

        #region Static Properties

        /// <summary>
        /// Shared by every Engine instance; each job overwrites them. Only RestorePlan is reset,
        /// after a restore.
        /// </summary>
        public static IRestorePlan RestorePlan { get; set; }
        public static IBackupPlan BackupPlan { get; set; }

        #endregion

        #region Properties

        protected InDataDisposable InData { get; set; }
        protected static bool JobEnded { get; set; }


        /// <summary>
        /// Chosen by DetermineFileIO before each native call.
        /// </summary>
        protected FileIO FileIO { get; set; }
        protected FolderContents ListFileContents { get; set; }

        #endregion

        #region Implementation

        // Cleanup
        protected void Cleanup()
        {
            try
            {
                if (InData != null)
                {
                    InData.InData.op = (int)Operation.none;
                    abskdop(InData.InData, FileIO);
                    InData.Dispose();
                    InData = null;
                }

                // Every IDisposable context registered with ContextHandleManager is disposed, not
                // only the contexts of this job.
                foreach (object context in ContextHandleManager.Instance.HandleMap.Values)
                {
                    IDisposable disposable = context as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }

                SessionCache.Cleanup();
                WDTransportFileIO.Cleanup();
            }
            catch
            {
            }
        }

        // Determine FileIO
        protected void DetermineFileIO(string targetPath)
        {
            // Cloud device targets use WDTransportBreakupFileIO; any other target uses
            // WDTransportFileIO.
            ISession session = SessionCache.Instance.CreateSession(targetPath);
            bool isCloudDevice = SessionFactory.IsCloudDeviceSesion(session);
            FileIO = isCloudDevice ? WDTransportBreakupFileIO.FileIO : WDTransportFileIO.FileIO;
        }

        // Target Missing
        private static void CheckIfTargetMissing(IBackupPlan plan)
        {
            // For a cloud target the target folder is created if it is absent; for any other
            // target only the root of its session folder is tested. A failure is reported with an
            // error code and CancelJob is set, without throwing.
            ISession session = SessionCache.Instance.GetSession(plan.Target.Path);
            bool isCloudDevice = SessionFactory.IsCloudDeviceSesion(session);

			if (isCloudDevice)
            {
				IFolder containingFolder = session.Folder.Folder(plan.Target.Path);

	            try
	            {
		            if (!containingFolder.Exists)
		            {
                        try
                        {
                            containingFolder.Create();
                        }
                        catch {
                            BackupRestoreStatus.Error(BackupRestoreStatus.ErrorCode.ERROR_TARGET_MISSING_CLOUD, plan.Target.Path);
                            BackupRestoreStatus.CancelJob = true;
                        }
		            }
	            }
	            catch
	            {
	                BackupRestoreStatus.Error(BackupRestoreStatus.ErrorCode.ERROR_TARGET_MISSING_CLOUD, plan.Target.Path);
	                BackupRestoreStatus.CancelJob = true;
	            }
            }
            else
            {
                if (!session.Folder.Root.Exists)
                {
                    BackupRestoreStatus.Error(BackupRestoreStatus.ErrorCode.ERROR_TARGET_MISSING, plan.Target.Path);
                    BackupRestoreStatus.CancelJob = true;
                }
            }
        }

        protected void UseSnapshot(string[] sourceFolders)
        {
            // Marks the session of every source folder to use a snapshot.
            foreach (var f in sourceFolders)
            {
                var session = SessionCache.Instance.GetSession(f);

                session.UseSnapshot = true;
            }
        }

        /// <summary>
        /// Lists one folder of the backup chosen by index into contents, then runs Cleanup.
        /// </summary>
        protected void ListFiles(FolderContents contents, string folderPath, string targetPath, int index)
        {
            try
            {
                DetermineFileIO(targetPath);

                InData = new InDataDisposable(Operation.listfileswidth, string.Empty, targetPath);
                InData.InData.index = index;

                FileLister lister = new FileLister(InData, FileIO, contents);

                lister.ListFiles(folderPath);
            }
            finally
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Lists the top folders of the backup chosen by BackupDateIndex and begins the status job
        /// with the restore size. The list is returned after Cleanup has run.
        /// </summary>
        protected List<FileData> ListBaseFolders(IRestorePlan plan)
        {
            try
            {
                FolderContents contents = new FolderContents();

                DetermineFileIO(plan.BackupStorePath);

                InData = new InDataDisposable(Operation.listfileswidth, string.Empty, plan.BackupStorePath);

                InData.InData.index = plan.BackupDateIndex;

                FileLister lister = new FileLister(InData, FileIO, contents);
                lister.ListBaseFolders();

                CalculateRestoreSize(plan, lister);

                return contents.Items;
            }
            finally
            {
                Cleanup();
            }
        }

        protected void CalculateRestoreSize(IRestorePlan plan, FileLister lister)
        {
            long totalSize = 0;

            // Entries whose names end in a backslash are folders and are skipped. If included
            // files of 100 and 50 bytes sit beside an excluded one of 20, BeginJob receives 150.
            foreach (FileData fileData in lister.FileList)
            {
                if (!fileData.IsFolder)
                {
                    var session = SessionCache.Instance.GetSession(fileData.Name);
                    var file = session.Folder.File(fileData.Name);

                    // Inclusion is decided from the transport path of the file's parent folder and
                    // the file's transport name.
                    bool isIncluded = plan.IsIncluded(file.Parent.TransportPath, file.TransportName);

                    if (isIncluded)
                    {
                        totalSize += fileData.Size;
                    }
                }
            }

            BackupRestoreStatus.BeginJob(totalSize);
        }

        protected string DetermineRestoreToPath(IRestorePlan restorePlan, string sourcePath)
        {
            string restoreToPath = restorePlan.RestoreTo;
            // A preview or an empty RestoreTo returns RestoreTo unchanged.
            if (!restorePlan.IsPreview && !String.IsNullOrEmpty(restoreToPath))
            {
                var session = SessionCache.Instance.GetSession(sourcePath);

                var folder = session.Folder.Folder(sourcePath);
                string dropFromPath = folder.Root.TransportPath;

                if (folder.Parent != null)
                {
                    // The parent folder's transport path minus the root's prefix is appended. If
                    // the root is "C:\" and the parent is "C:\Data\", "Data\" is added to
                    // RestoreTo; a folder with no parent adds nothing.
                    dropFromPath = folder.Parent.TransportPath.Substring(folder.Root.TransportPath.Length);
                    restoreToPath += dropFromPath;
                }
            }

            return restoreToPath;
        }

        // Backup Started
        protected void OnBackupStarted(long totalSize)
        {
			// don't handle this for now
        }

        /// <summary>
        /// Shared path for operations that need only the included paths and the target: it checks
        /// the target, runs the native call, then cleans up and ends the job under the given name.
        /// </summary>
        protected void PerformOperation(IBackupPlan backupPlan, Operation operation, string name)
        {
            lock (this)
            {
                string[] includedFolders;

                BackupPlan = backupPlan;

                includedFolders = BackupPlan.IncludedPaths.ToArray();

                CheckIfTargetMissing(BackupPlan);
                DetermineFileIO(BackupPlan.Target.Path);

                InData = new InDataDisposable(operation, includedFolders, BackupPlan.Target.Path);

                try
                {
                    BackupRestoreStatus.BackupStartedEvent += OnBackupStarted;
                    BackupRestoreStatus.JobStatus = BackupRestoreStatus.FileOp.NOTHING;
                    abskdop(InData.InData, FileIO);
                }
                finally
                {
                    Cleanup();
                    BackupRestoreStatus.BackupStartedEvent -= OnBackupStarted;
                    BackupRestoreStatus.EndJob(name + " Ended");
                }
            }
        }

        protected void CheckIfNeedToForceConsistency(IBackupPlan plan)
        {
            // The in-progress state comes from a file-based job record for this plan; after
            // forcing consistency that record is marked finished.
            IJobStatus diskCleanup = FileBasedJobStatus.CreateDiskCleanupJob(plan);

            if (diskCleanup.IsInProgress)
            {
                ForceConsistency(plan);
                diskCleanup.Finish();
            }
        }

        /// <summary>
        /// Reads the static RestorePlan, so it must be set before this runs. Each plan path is
        /// replaced by the base folders whose names start with it. Paths that start with an earlier
        /// kept folder path are then dropped. "C:\A\", "C:\A\B\" and "C:\C\" become "C:\A\" and "C:\C\".
        /// </summary>
        private static List<string> GetRestoreSourcePaths(List<FileData> baseFolders)
        {
            List<string> restorePaths = new List<string>();

            foreach (var sourcePath in RestorePlan.Source.IncludedPaths)
            {
                var restoreFolders = baseFolders.Where(f => f.Name.StartsWith(sourcePath));

                // A plan path that matches no base folder is kept as it is.
                if (restoreFolders.Count() == 0)
                {
                    restorePaths.Add(sourcePath);
                }
                else
                {
                    var restoreFolderPaths = restoreFolders.Select(f => f.Name);
                    restorePaths.AddRange(restoreFolderPaths);
                }
            }

            List<string> restorePathsNoSubSet = new List<string>();
            if (restorePaths.Count > 0)
            {
                // Sorting places each folder before the longer paths that start with it, which the
                // single pass below depends on.
                restorePaths.Sort();

                string lastFolderAdded = null;

                foreach (string restorePath in restorePaths)
                {
                    // Each path is compared only with the most recently kept folder.
                    if (lastFolderAdded == null || !restorePath.StartsWith(lastFolderAdded))
                    {
                        restorePathsNoSubSet.Add(restorePath);
                        // Only a folder holds the paths after it: "C:\A\ab" does not hold "C:\A\ab.txt".
                        if (restorePath.EndsWith(@"\"))
                        {
                            lastFolderAdded = restorePath;
                        }
                    }
                }
            }

            return restorePathsNoSubSet;
        }

        #endregion

        #region IDisposable Members

        ~Engine()
        {
            // Dispose(bool) ignores its flag, so the finalizer also runs Cleanup, including the
            // native call.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get; set; }

        protected void Dispose(bool isDisposing)
        {
            if (!IsDisposed)
            {
                Cleanup();
                IsDisposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Used by ExceptionHandler; does nothing when no backup plan has been set.
        /// </summary>
        internal static void CheckIfTargetMissing()
        {
            if (BackupPlan != null)
            {
                CheckIfTargetMissing(BackupPlan);
            }
        }
    }
}
