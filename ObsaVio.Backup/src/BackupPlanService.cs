/*
 * Keeps backup plans, per-plan schedules and global settings as JSON files in one per-user
 * application-data folder, and forwards job progress and device notifications to a service client.
 * Every save writes a ".temp" file first and then swaps it in, keeping the previous copy as
 * ".bak"; a separate lock for each kind of file orders loads and saves within the process. Named
 * events that include the user's SID carry pause, in-progress, refresh and launch signals between
 * processes. Progress calls are queued to the thread pool so the caller returns at once. File
 * loaders log and rethrow, while most client wrappers only write failures to standard error.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Linq;
using ObsaVio.Backup.Interfaces;
using WDLog;
using System.Collections.Specialized;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Security.Principal;
using WDLocale;
using ObsaVio.Backup;

namespace ObsaVio.Backup
{
    /// <summary>
    /// The constructor is private, and the static Instance field is the only object of this class
    /// the code creates, so all callers share one logger and one set of locks.
    /// </summary>
    public class BackupPlanService : IBackupPlanService
    {
        #region Logging

        /// <summary>
        /// Assigned by InitializeLogger during construction; the public setter lets a caller swap
        /// in another logger afterwards.
        /// </summary>
        public WDLog.Logger Logger { get; set; }

        /// <summary>
        /// Sets the locale manager's application name before loading the locale table, because the
        /// load depends on it; any failure is written to standard error and not rethrown.
        /// </summary>
        private class LocaleLoader
        {
            internal void LoadLocale()
            {
                try
                {
                    LocaleMgr.AppName = "ZaldeLix";
                    LocaleMgr.LoadLocale("WDUtilities", "WD Backup", "WDUtilities.tmx");
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            }
        }

        /// <summary>
        /// Builds the logger's settings as name/value pairs; the log folder combines a fixed folder
        /// name with the Windows user name, so each user gets a separate log.
        /// </summary>
        private void InitializeLogger(string ID)
        {
            NameValueCollection config = new NameValueCollection();

            // The name of the application directory we will store logs in
            config.Add("AppName", Path.Combine("WD Backup", Environment.UserName));

            // This can be "txt", "html", "xml", or "consoleString"
            // Only "txt" or "html" is officially supported at this time
            config.Add("LogType", "txt");

            // This is the name of the log file we will create
            config.Add("LogFileName", "WD Backup.log");

            // This is how many times the log file can grow in MB
            config.Add("LogFileMaxSize", "16");

            // Create the logger
            Logger = new WDLog.Logger(config);

            // Writing the assembly's file version first means each logging session records which
            // build produced the entries that follow.
            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
            Logger.Log(String.Format("BackupPlanService version: {0}", fvi.FileVersion.ToString()));
        }
        #endregion


        #region Settings Functions

        /// <summary>
        /// A manual-reset named event that stays signaled from PauseJobSchedule until
        /// ResumeJobSchedule resets it. Every process running as the same user opens the same
        /// kernel event, and if the event already exists its current state is kept.
        /// </summary>
        static readonly EventWaitHandle StopBackupEvent;
        /// <summary>
        /// Static field initializers run before this body, so Instance (and its constructor) is
        /// created before StopBackupEvent is assigned; the instance constructor must not use the
        /// event.
        /// </summary>
        static BackupPlanService()
        {
            // The SID in its string form makes the event name unique per Windows account, so two
            // users on one machine never share a pause signal.
            WindowsIdentity userIdentity = WindowsIdentity.GetCurrent();

            StopBackupEvent =
                new EventWaitHandle(false, EventResetMode.ManualReset, String.Format("Backups-{0}-Stop", userIdentity.User.ToString()));
        }

        /// <summary>
        /// Creating the logger here means every method can use Logger without a null check.
        /// </summary>
        private BackupPlanService()
        {
            InitializeLogger("");
        }

        internal static readonly BackupPlanService Instance = new BackupPlanService();

        /// <summary>
        /// Reads one object of type T from the stream's current position; the caller owns the
        /// stream and disposes it.
        /// </summary>
        internal static T GetObjectJson<T>(Stream json)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            return (T)ser.ReadObject(json);
        }

        /// <summary>
        /// Writes obj as JSON at the stream's current position and leaves the stream open for the
        /// caller.
        /// </summary>
        internal static void SetObjectJson<T>(Stream json, T obj)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            ser.WriteObject(json, obj);
        }

        /// <summary>
        /// The stop event is set before the settings are touched, so a running backup sees it
        /// immediately. If loading or saving then fails, the exception is only logged, and the
        /// event stays set while the saved IsPaused flag keeps its old value.
        /// </summary>
        public void PauseJobSchedule()
        {
            try
            {
                StopBackupEvent.Set();

                IBackupSettings settings = LoadSettings();
                settings.IsPaused = true;
                SaveSettings(settings);
                UpdateMenu.SetUpdateMenuEvent();
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.PauseJobSchedule", ex);
            }
        }

        /// <summary>
        /// Mirror of PauseJobSchedule: resets the shared event first, then clears IsPaused on disk
        /// and raises the menu update; errors are logged and swallowed.
        /// </summary>
        public void ResumeJobSchedule()
        {
            try
            {
                StopBackupEvent.Reset();

                IBackupSettings settings = LoadSettings();
                settings.IsPaused = false;
                SaveSettings(settings);
                UpdateMenu.SetUpdateMenuEvent();
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.ResumeJobSchedule", ex);
            }
        }

        /// <summary>
        /// Answers from the saved flag, not from the stop event. With no settings file, the result
        /// is the IsPaused default of a newly built BackupSettings.
        /// </summary>
        public bool IsJobSchedulePaused()
        {
            try
            {
                IBackupSettings settings = LoadSettings();
                return settings.IsPaused;
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.IsJobSchedulePaused", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Makes LoadSettings and SaveSettings wait for each other within this process; other
        /// processes are only kept in step by FileShare.ReadWrite and the temp-and-replace write.
        /// </summary>
        object settingsSync = new object();

        private string Settings { get { return "backup.config"; } }

        /// <summary>
        /// A missing file yields a default BackupSettings that is not written to disk. The file is
        /// opened with FileShare.ReadWrite so a reader does not fail while another handle is open;
        /// parse and IO errors are logged and rethrown.
        /// </summary>
        public IBackupSettings LoadSettings()
        {
            lock (settingsSync)
            {
                try
                {
                    string settingsFile = Path.Combine(PlanPath, Settings);
                    if (!File.Exists(settingsFile))
                        return new BackupSettings();

                    using (FileStream fileStream = new FileStream(settingsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The serializer is built for the concrete BackupSettings type, so the
                        // file must hold that shape; the result is returned through the interface.
                        System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(BackupSettings));
                        return ser.ReadObject(fileStream) as IBackupSettings;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception", "BackupPlanService.LoadSettings", ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The object must be serializable as BackupSettings. Failures are logged and swallowed, so
        /// a caller cannot tell that a save did not happen.
        /// </summary>
        public void SaveSettings(IBackupSettings settings)
        {
            lock (settingsSync)
            {
                try
                {
                    string settingsFile = Path.Combine(PlanPath, Settings);
                    // FileMode.Create truncates any ".temp" left by an earlier interrupted save,
                    // so stale bytes never mix into the new file.
                    using (FileStream fileStream = new FileStream(settingsFile + ".temp", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(BackupSettings));
                        ser.WriteObject(fileStream, settings);
                    }

                    // File.Replace needs the destination to exist, so the first save uses Move
                    // instead; on later saves the old file becomes ".bak", which
                    // LoadSchedule-style recovery can use.
                    if (File.Exists(settingsFile))
                        File.Replace(settingsFile + ".temp", settingsFile, settingsFile + ".bak");
                    else
                        File.Move(settingsFile + ".temp", settingsFile);

                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception", "BackupPlanService.SaveSettings", ex);
                }
            }
        }

        #endregion

        #region Schedule Building

        /// <summary>
        /// Makes LoadSchedule and SaveSchedule wait for each other within this process.
        /// </summary>
        object scheduleSync = new object();

        private string ScheduleExtension { get { return ".schedule"; } }

        /// <summary>
        /// Each plan's schedule lives in "&lt;planID&gt;.schedule" in PlanPath. A missing file
        /// yields a new BackupSchedule whose ID is not set, so a caller that saves it must set the
        /// ID first.
        /// </summary>
        public IBackupSchedule LoadSchedule(string planID)
        {
            lock (scheduleSync)
            {
                string scheduleFile = Path.Combine(PlanPath, planID + ScheduleExtension);
                try
                {
                    // With no file there is nothing to recover, so this early return skips the
                    // backup-restore path.
                    if (!File.Exists(scheduleFile))
                        return new BackupSchedule();

                    using (FileStream fileStream = new FileStream(scheduleFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(BackupSchedule));
                        return ser.ReadObject(fileStream) as IBackupSchedule;
                    }
                }
                catch (Exception ex)
                {
                    // IO and other errors go straight to the rethrow below; only a parse failure
                    // triggers recovery from the ".bak" copy.
                    Logger.LogError("Exception in BackupPlanService.LoadSchedule", "BackupPlanService.LoadSchedule", ex);

                    // A SerializationException means the JSON is damaged. The ".bak" written by
                    // the last successful SaveSchedule is copied over the damaged file and parsed;
                    // if that works its result is returned, otherwise the original exception is
                    // rethrown.
                    if (ex is SerializationException)
                    {
                        // Path.Combine with a single element returns it unchanged, so this is just
                        // the schedule path with ".bak" appended.
                        string scheduleBakFile = Path.Combine(new[] { scheduleFile + ".bak" });

                        try
                        {
                            if (File.Exists(scheduleBakFile))
                            {
                                // File.Copy without overwrite fails when the target exists, so the
                                // damaged file is deleted first.
                                File.Delete(scheduleFile);
                                File.Copy(scheduleBakFile, scheduleFile);

                                using (FileStream fileStream = new FileStream(scheduleFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(BackupSchedule));
                                    return ser.ReadObject(fileStream) as IBackupSchedule;
                                }
                            }
                        }
                        catch (Exception exIn)
                        {
                            // A failed restore is only logged here so that the first exception,
                            // not this one, reaches the caller.
                            Logger.LogError("Exception in BackupPlanService.LoadSchedule2", "BackupPlanService.LoadSchedule2", exIn);
                        }
                    }

                    throw ex;
                }
            }
        }

        /// <summary>
        /// The file name comes from schedule.ID, so the ID must be set before saving. After the
        /// swap, an auto-reset named event for the current user is signaled so a waiting settings
        /// window can refresh; errors are logged and swallowed.
        /// </summary>
        public void SaveSchedule(IBackupSchedule schedule)
        {
            lock (scheduleSync)
            {
                try
                {
                    string scheduleFile = Path.Combine(PlanPath, schedule.ID + ScheduleExtension);
                    using (FileStream fileStream = new FileStream(scheduleFile + ".temp", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(BackupSchedule));
                        ser.WriteObject(fileStream, schedule);
                    }

                    if (File.Exists(scheduleFile))
                        File.Replace(scheduleFile + ".temp", scheduleFile, scheduleFile + ".bak");
                    else
                        File.Move(scheduleFile + ".temp", scheduleFile);

                    // Fire event to refresh schedule ui
                    WindowsIdentity userIdentity = WindowsIdentity.GetCurrent();
                    // Auto-reset wakes one waiter per Set. If no other process holds this event
                    // open, disposing the handle destroys it, and the signal is lost.
                    using (EventWaitHandle refreshSettingsUIEvent = new EventWaitHandle(false, EventResetMode.AutoReset, String.Format("ZaldeLix-refresh-settings-ui-event-{0}", userIdentity.User.ToString())))
                        refreshSettingsUIEvent.Set();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception", "BackupPlanService.SaveSchedule", ex);
                }
            }
        }

        #endregion

        #region Plan Building

        /// <summary>
        /// Makes LoadPlan and Save wait for each other within this process.
        /// </summary>
        object planSync = new object();

        private string PlanExtension { get { return ".backup_plan"; } }

        /// <summary>
        /// Makes a deep copy by writing the plan to JSON in memory and reading it back, so only
        /// serialized data members survive, and the plan must be serializable as BackupPlan.
        /// </summary>
        public IBackupPlan Clone(IBackupPlan plan)
        {
            try
            {
                MemoryStream ms = new MemoryStream();

                DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(BackupPlan));
                s.WriteObject(ms, plan);

                // WriteObject leaves the position at the end; without rewinding, ReadObject would
                // find no data and throw.
                ms.Seek(0, SeekOrigin.Begin);
                return s.ReadObject(ms) as IBackupPlan;
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.Clone", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Unlike settings and schedules, a missing plan file is not replaced by a default: the
        /// file-not-found error is logged here and in LoadPlan, then rethrown.
        /// </summary>
        public IBackupPlan Load(string planID)
        {
            try
            {
                string path = Path.Combine(PlanPath, planID + PlanExtension);
                return LoadPlan(path);
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.Load", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Takes a full path rather than an ID so GetBackupPlans can pass enumerated file names
        /// straight in.
        /// </summary>
        private IBackupPlan LoadPlan(string plan)
        {
            lock (planSync)
            {
                try
                {
                    using (FileStream fileStream = new FileStream(plan, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(BackupPlan));
                        return ser.ReadObject(fileStream) as IBackupPlan;
                    }
                }
                //log, re-throw
                catch (Exception ex)
                {
                    Logger.LogError("Exception", "BackupPlanService.LoadPlan", ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Same temp-then-replace write as the other savers, but errors are rethrown. The
        /// menu-update signal is raised only when the plan file did not exist before; saving
        /// changes to an existing plan does not raise it.
        /// </summary>
        public void Save(IBackupPlan plan)
        {
            lock (planSync)
            {
                try
                {
                    string planFile = Path.Combine(PlanPath, plan.ID + PlanExtension);
                    using (FileStream fileStream = new FileStream(planFile + ".temp", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(BackupPlan));
                        ser.WriteObject(fileStream, plan);
                    }


                    if (File.Exists(planFile))
                        File.Replace(planFile + ".temp", planFile, planFile + ".bak");
                    else
                    {
                        File.Move(planFile + ".temp", planFile);
                        UpdateMenu.SetUpdateMenuEvent();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception", "BackupPlanService.Save", ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Deletes the plan, its ".bak", its schedule and schedule ".bak", its errors file, then
        /// the target's config files, and raises the menu update. An exception at any step is
        /// logged and stops the remaining deletes.
        /// </summary>
        public void Remove(IBackupPlan plan)
        {
            try
            {
                string planFile = Path.Combine(PlanPath, plan.ID + PlanExtension);
                // File.Delete does not throw when the file is already gone, so the plan file needs
                // no existence check.
                File.Delete(Path.Combine(new[] { planFile }));

                planFile = Path.Combine(PlanPath, plan.ID + PlanExtension + ".bak");
                if (File.Exists(planFile))
                    File.Delete(Path.Combine(new[] { planFile }));

                planFile = Path.Combine(PlanPath, plan.ID + ScheduleExtension);
                if (File.Exists(planFile))
                    File.Delete(Path.Combine(new[] { planFile }));

                planFile = Path.Combine(PlanPath, plan.ID + ScheduleExtension + ".bak");
                if (File.Exists(planFile))
                    File.Delete(Path.Combine(new[] { planFile }));

                planFile = Path.Combine(PlanPath, plan.ID + ErrorExtension);
                if (File.Exists(planFile))
                    File.Delete(Path.Combine(new[] { planFile }));
                
                // Turns the target ID into a file-name prefix: ':' and '-' become '.', and braces,
                // slashes and '?' are removed. For example "{A1-B2}:C3" becomes "A1.B2.C3".
                var targetPathPrefix = plan.Target.ID.Replace(':', '.')
                                                     .Replace('-', '.')
                                                     .Replace("{", string.Empty)
                                                     .Replace("}", string.Empty)
                                                     .Replace("\\", string.Empty)
                                                     .Replace("/", string.Empty)
                                                     .Replace("?", string.Empty);
                // The trailing '*' also matches copies such as "A1.B2.C3.config.bak", so backup
                // copies are removed along with the main file.
                var filePattern = targetPathPrefix + ".config*";
                var filesToDelete = Directory.GetFiles(PlanPath, filePattern);
                foreach (var file in filesToDelete)
                {
                    // Each delete is tried on its own, so one locked file does not keep the others
                    // from being removed or stop the menu update.
                    try { File.Delete(file); }
                    catch {}
                }

                UpdateMenu.SetUpdateMenuEvent();
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.Remove", ex);
            }
        }

        /// <summary>
        /// Loads every "*.backup_plan" file in PlanPath; ".bak" and ".temp" copies end differently
        /// and are not matched. Guest-restore plans are left out. A single unreadable plan makes
        /// LoadPlan throw, which aborts the whole listing.
        /// </summary>
        public IEnumerable<IBackupPlan> GetBackupPlans()
        {
            try
            {
                List<IBackupPlan> ret = new List<IBackupPlan>(); // this isn't probably the fastest

                foreach (string planFile in Directory.EnumerateFiles(PlanPath, "*" + PlanExtension))
                {
                    IBackupPlan plan = LoadPlan(planFile);

                    // check if plan is a guest restore plan
                    if (plan.IsGuestRestorePlan.HasValue && plan.IsGuestRestorePlan.Value)
                        continue;

                    ret.Add(plan);
                }

                return ret;
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.GetBackupPlans", ex);
                throw ex;
            }
        }

        // Let user launch restore plan through GUI
        public void LaunchGuestRestore(string planID)
        {
            try
            {
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                // For example, a SID of S-1-5-21-1-2-3 gives
                // "zaldelix-guestrestore-S-1-5-21-1-2-3", which after the replacement below
                // becomes "zaldelixguestrestoreS1521123".
                string eventName = String.Format("zaldelix-guestrestore-{0}", user.User.ToString());
                // Every non-word character and underscore is removed, including the dashes of the
                // SID, so the name matches the one zaldelixsettings.exe is expected to signal.
                eventName = System.Text.RegularExpressions.Regex.Replace(eventName, @"\W|_", "");
                EventWaitHandle startedEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);

                // On a 64-bit system the 32-bit Program Files folder is used, and on a 32-bit
                // system the only Program Files folder.
                string commonFiles = Environment.Is64BitOperatingSystem ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                commonFiles = Path.Combine(commonFiles, @"ObsaVio\WD App Manager\Plugins\WD Backup\App");

                string fileName = @"zaldelixsettings.exe";
                string path = Path.Combine(commonFiles, fileName);

                if (File.Exists(path))
                {
                    ProcessStartInfo procStartInfo = new ProcessStartInfo(path);
                    // Without the shell the executable is started directly, which lets the path
                    // and arguments be passed as they are.
                    procStartInfo.UseShellExecute = false;

                    procStartInfo.Arguments = "-guestrestore " + planID;

                    // Disposing the Process object only frees this side's handle; the child keeps
                    // running.
                    System.Diagnostics.Process.Start(procStartInfo).Dispose();
                    // Waits at most five seconds for the child's signal and continues either way;
                    // the return value is ignored, so a timeout is not reported.
                    startedEvent.WaitOne(5000);
                }
                startedEvent.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.LaunchGuestRestore", ex);
            }
        }

        #endregion

        #region Invoke

        /// <summary>
        /// Each call gets a client from GetInstance and disposes it afterwards. Failures go to
        /// standard error only, not to Logger, and are not rethrown.
        /// </summary>
        public void BackupNow(string planID, string arguments = null)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.BackupNow(planID, arguments);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Passes the "Unscheduled" label as the argument string. The inner BackupNow already
        /// catches client errors, so this catch sees only errors such as a null plan.
        /// </summary>
        public void BackupNowUnscheduled(IBackupPlan plan)
        {
            try
            {
                BackupNow(plan.ID, "Unscheduled");
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.BackupNowUnscheduled", ex);
            }
        }

        /// <summary>
        /// Same as BackupNowUnscheduled but labels the run "Scheduled".
        /// </summary>
        public void BackupNow(IBackupPlan plan)
        {
            try
            {
                BackupNow(plan.ID, "Scheduled");
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.BackupNow", ex);
            }
        }

        /// <summary>
        /// Forwards the stop request to the client; backupOrRestore is passed on unchanged, and
        /// failures go only to standard error.
        /// </summary>
        public void StopBackupProcess(string planID, string backupOrRestore)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.StopBackupProcess(planID, backupOrRestore);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }
        #endregion

        #region Job State

        #region Folders

        /// <summary>
        /// Recomputed on each read; CreateDirectory does nothing when the folder exists, so every
        /// load, save and enumeration can count on the folder being present.
        /// </summary>
        public string PlanPath
        {
            get
            {
                string planPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObsaVio\\WD Backup");
                Directory.CreateDirectory(planPath);
                return planPath;
            }
        }

        public string BackupContainerFolder
        {
            get
            {
                // String.Concat of one already joined string returns it as it is: the folder name
                // followed by the platform separator, e.g. ".backup\" on Windows.
                return String.Concat(".backup" + Path.DirectorySeparatorChar);
            }
        }

        public string BackupStore
        {
            get
            {
                return String.Concat("WD Backup.swstor" + Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Removes every character that is invalid in a file name or path from the Windows user
        /// name, then puts the result under BackupStore with a trailing separator. For example, a
        /// user name "a&lt;b" becomes "ab".
        /// </summary>
        public string UserStore
        {
            get
            {
                try
                {
                    string invalidPathFileChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                    // Regex.Escape keeps characters such as '\', '*' and '?' literal inside the
                    // character class.
                    var illegalFilesReplacer = new System.Text.RegularExpressions.Regex(String.Format("[{0}]", System.Text.RegularExpressions.Regex.Escape(invalidPathFileChars)));
                    return Path.Combine(this.BackupStore, illegalFilesReplacer.Replace(System.Environment.UserName, String.Empty) + Path.DirectorySeparatorChar);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception", "BackupPlanService.UserStore", ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Same value as UserStore.
        /// </summary>
        public string UserContainerStore
        {
            get
            {
                return this.UserStore;
            }
        }

        /// <summary>
        /// The suffix is appended to the plan ID as it is, so it must include its own dot, e.g.
        /// ".log" gives "&lt;id&gt;.log".
        /// </summary>
        public string GetBackupFilePath(IBackupPlan plan, string suffix)
        {
            return Path.Combine(PlanPath, plan.ID + suffix);
        }
        #endregion

        // Returns the errors of a running and completed backup and restore
        #region Errors

        private string ErrorExtension { get { return ".backup_errors"; } }

        /// <summary>
        /// When an errors file exists, it is copied to a temp file and BackupErrors reads that
        /// copy, so the reader does not hold the file being written. The temp copy is deleted in
        /// finally as soon as the constructor returns, so BackupErrors must read what it needs
        /// during construction.
        /// </summary>
        public IBackupErrors OpenErrorsRead(string planID)
        {
            string tempfile = null;
            try
            {

                string path = Path.Combine(PlanPath, planID + ErrorExtension);
                if (File.Exists(path))
                {
                    tempfile = Path.GetTempFileName();
                    File.Copy(path, tempfile, true);
                    return new BackupErrors(tempfile, true);
                }
                else
                    return new BackupErrors(path, true);
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.OpenErrorsRead", ex);
                throw ex;
            }
            finally
            {
                if (tempfile != null && File.Exists(tempfile))
                    File.Delete(tempfile);
            }
        }

        /// <summary>
        /// Opens the live errors file itself, not a copy, with the flag set to false.
        /// </summary>
        public IBackupErrors OpenErrorsWrite(string planID)
        {
            try
            {
                string path = Path.Combine(PlanPath, planID + ErrorExtension);
                return new BackupErrors(path, false);
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception", "BackupPlanService.OpenErrorsWrite", ex);
                throw ex;
            }
        }

        #endregion

        /// <summary>
        /// Forwards job initialization to the client; failures go only to standard error.
        /// </summary>
        public void InitializingJob(string planID)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.InitJob(planID);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Runs CheckForInterruptedBackup for each plan from GetBackupPlans; an error loading the
        /// plans is not caught here and reaches the caller.
        /// </summary>
        public void CheckForInterruptedBackups()
        {
            IEnumerable<IBackupPlan> plans = GetBackupPlans();
            foreach (IBackupPlan plan in plans)
            {
                CheckForInterruptedBackup(plan);
            }
        }

        /// <summary>
        /// When the plan's job status still reports in progress, it records a missed backup on the
        /// schedule, sends a failure notice for the target device, finishes the status and returns
        /// true; otherwise it returns false.
        /// </summary>
        public bool CheckForInterruptedBackup(IBackupPlan plan)
        {
            IJobStatus jobStatus = FileBasedJobStatus.CreateBackupJob(plan);
            if (jobStatus.IsInProgress)
            {
                // We only want to notify when an existing plan is interrupted, so
                // we create the schedule here in order to check and then set
                // MissedBackup.
                IBackupSchedule schedule = LoadSchedule(plan.ID);
                // The ID must be set because LoadSchedule returns a schedule without an ID when no
                // file exists, and SaveSchedule names the file by ID.
                schedule.ID = plan.ID;
                // Local time is stored, not UTC.
                schedule.MissedBackup = DateTime.Now;
                BackupServices.BackupPlanService.SaveSchedule(schedule);
                BackupFailed(plan.Target.DeviceInfo.Name);
                jobStatus.Finish();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The menu update comes after the client call inside the try, so it is skipped when the
        /// client call fails.
        /// </summary>
        public void BeginJob(string planID, long totalSize)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.BeginJob(planID, totalSize);
                }
                UpdateMenu.SetUpdateMenuEvent();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Same as BeginJob: the end of the job is forwarded to the client, then the menu update is
        /// raised.
        /// </summary>
        public void EndJob(string planID, string information)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.EndJob(planID, information);
                }
                UpdateMenu.SetUpdateMenuEvent();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// A thread-pool callback gets a single object, so the parameters arrive as a tuple. A
        /// state of another type makes the cast give null, and the resulting exception only reaches
        /// standard error.
        /// </summary>
        void OnBeginFile(object state)
        {
            try
            {
                var paramList = state as Tuple<string, long, string>;
                var planID = paramList.Item1;
                var fileSize = paramList.Item2;
                var file = paramList.Item3;
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.BeginFile(planID, fileSize, file);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Returns before the client call is made. Thread-pool items may run in parallel, so queued
        /// BeginFile, Status and EndFile calls can reach the client out of order.
        /// </summary>
        public void BeginFile(string planID, long fileSize, string file)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(OnBeginFile), new Tuple<string, long, string>(planID, fileSize, file));
        }

        /// <summary>
        /// Forwards done-so-far figures and then raises the menu update, so each status report also
        /// triggers a menu refresh.
        /// </summary>
        void OnStatus(object state)
        {
            try
            {
                var paramList = state as Tuple<string, long, long>;
                var planID = paramList.Item1;
                var jobAmountDone = paramList.Item2;
                var fileAmountDone = paramList.Item3;
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.Status(planID, jobAmountDone, fileAmountDone);
                }
                UpdateMenu.SetUpdateMenuEvent();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Queues the report and returns at once, like BeginFile.
        /// </summary>
        public void Status(string planID, long jobAmountDone, long fileAmountDone)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(OnStatus), new Tuple<string, long, long>(planID, jobAmountDone, fileAmountDone));
        }

        /// <summary>
        /// The one-element tuple keeps the state in the same form as the other queued callbacks.
        /// </summary>
        void OnEndFile(object state)
        {
            try
            {
                var paramList = state as Tuple<string>;
                var planID = paramList.Item1;
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.EndFile(planID);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Queues the end-of-file report and returns without waiting for it.
        /// </summary>
        public void EndFile(string planID)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(OnEndFile), new Tuple<string>(planID));
        }

        /// <summary>
        /// Returns 0 when the client fails, which cannot be told apart from real zero progress.
        /// </summary>
        public short GetProgress(string planID)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    return client.GetProgress(planID);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
            return 0;
        }

        // Returns all the values from the job status
        public void GetDetailedProgress(string planID, out long size, out long done)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.GetDetailedProgress(planID, out size, out done);
                }
            }
            catch (Exception ex)
            {
                size = 0;
                done = 0;
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Unpacks plan ID, code and message text from the tuple and forwards them; failures go to
        /// standard error.
        /// </summary>
        void OnMessage(object state)
        {
            try
            {
                var paramList = state as Tuple<string, int, string>;
                var planID = paramList.Item1;
                var code = paramList.Item2;
                var message = paramList.Item3;
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.Message(planID, code, message);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Queues the message and returns; the order of delivery among queued items is not fixed.
        /// </summary>
        public void Message(string planID, int code, string message)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(OnMessage), new Tuple<string, int, string>(planID, code, message));
        }

        // writes all the values of the status file
        public void FillSummary(string planID, uint filesSkipped, uint filesBackedUp, ulong spaceUsed)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.FillSummary(planID, filesSkipped, filesBackedUp, spaceUsed);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        // gets all the values of the status file
        public void GetFillSummary(string planID, out uint filesSkipped, out uint filesBackedUp, out ulong spaceUsed)
        {
            spaceUsed = filesSkipped = filesBackedUp = 0;
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    filesSkipped = client.GetFillSummary(out filesBackedUp, out spaceUsed, planID);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Opens, or creates if absent, a manual-reset named event for the plan, and polls it with
        /// a zero timeout so the call never blocks. It returns true only while another party keeps
        /// the event signaled; a newly created event starts unsignaled and gives false.
        /// </summary>
        public bool IsInProgress(string planID)
        {
            try
            {
                String statusEventName = String.Format("ZaldeLix-plan-{0}", planID);

                // https://msdn.microsoft.com/en-us/library/system.threading.eventwaithandle.aspx 
                // "The backslash character (\) is one exception; named system events cannot use it, and automatically replace it with the question mark character (?)..."
                statusEventName = System.Text.RegularExpressions.Regex.Replace(statusEventName, @"\W|_", "");

                using (EventWaitHandle statusEvent = new EventWaitHandle(false, EventResetMode.ManualReset, statusEventName))
                {
                    return statusEvent.WaitOne(0);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Excpetion", "BackupPlanService.IsInProgress", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Unlike the other client wrappers, failures here are logged and rethrown, so the caller
        /// must handle them.
        /// </summary>
        public bool IsAnyBackupInProgress()
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    return client.IsAnyBackupInProgress();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Excpetion", "BackupPlanService.IsAnyBackupInProgress", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Null means either that the client reported no backup or that the call failed.
        /// </summary>
        public DateTime? LastBackup(string planID)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    return client.LastBackup(planID);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// The IDs come from the client, not from the plan files in PlanPath; null is returned on
        /// failure.
        /// </summary>
        public string[] GetAllBackupPlanIDs()
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    return client.GetAllBackupPlanIDs();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Both names start as empty strings, so a failed call leaves them empty.
        /// </summary>
        public void GetDeviceFriendlyNameByPlanID(string planID, out string deviceName, out string deviceName2)
        {
            deviceName = deviceName2 = String.Empty;
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.GetDeviceFriendlyNameByPlanID(planID, out deviceName, out deviceName2);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// The drive letter stays empty when the client call fails.
        /// </summary>
        public void GetVolumeDriveLetterByPlanID(string planID, out string driveLetter)
        {
            driveLetter = String.Empty;
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.GetVolumeDriveLetterByPlanID(planID, out driveLetter);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Defaults are set first: empty names, no last-backup time and not in progress, which is
        /// what a caller sees when the client fails.
        /// </summary>
        public void GetBackupInfoByPlanID(string planID, out string deviceName, out string deviceName2, out DateTime? lastbackup, out bool isInProgress)
        {
            deviceName = deviceName2 = String.Empty;
            lastbackup = null;
            isInProgress = false;
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.GetBackupInfoByPlanID(planID, out deviceName, out deviceName2, out lastbackup, out isInProgress);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Forwards the notification for the named device and then raises the menu update;
        /// BackupComplete and BackupFailed do the same, while the other notifications below skip
        /// the menu update.
        /// </summary>
        public void BackupStarted(string device)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.BackupStarted(device);
                }
                UpdateMenu.SetUpdateMenuEvent();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        public void BackupComplete(string device)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.BackupComplete(device);
                }
                UpdateMenu.SetUpdateMenuEvent();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Forwards the notification only; no menu update follows.
        /// </summary>
        public void TargetIsMissing(string device)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.TargetIsMissing(device);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Forwards the notification only, like TargetIsMissing.
        /// </summary>
        public void TargetIsFull(string device)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.TargetIsFull(device);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Also called by CheckForInterruptedBackup with the target's device name when an
        /// interrupted job is found.
        /// </summary>
        public void BackupFailed(string device)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.BackupFailed(device);
                }
                UpdateMenu.SetUpdateMenuEvent();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        public void AuthenticationFailed(string device)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.AuthenticationFailed(device);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// The only notification here that carries no device name.
        /// </summary>
        public void SoftwareUpdateAvailable()
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.SoftwareUpdateAvailable();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        public void TargetIsLocked(string device)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.TargetIsLocked(device);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }
        
        /// <summary>
        /// Forwards the notification only; failures go to standard error.
        /// </summary>
        public void TargetIsFullPrune(string device)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.TargetIsFullPrune(device);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Forwards the notification only; failures go to standard error.
        /// </summary>
        public void EngineInitError(string device)
        {
            try
            {
                using (ZaldeLixServiceClient client = ZaldeLixServiceClient.GetInstance())
                {
                    client.EngineInitError(device);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
            }
        }
        #endregion
    }
}
