using System;
using System.Collections.Generic;

namespace ObsaVio.Backup.BackupServices
{
    /// <summary>
    /// The one instance of ObsaVio.Backup.BackupPlanService, called through static methods.
    /// </summary>
    public static class BackupPlanService
    {
        static readonly IBackupPlanService Service = ObsaVio.Backup.BackupPlanService.Instance;

        public static void PauseJobSchedule()
        {
            Service.PauseJobSchedule();
        }

        public static void ResumeJobSchedule()
        {
            Service.ResumeJobSchedule();
        }

        public static bool IsJobSchedulePaused()
        {
            return Service.IsJobSchedulePaused();
        }

        public static IBackupSettings LoadSettings()
        {
            return Service.LoadSettings();
        }

        public static void SaveSettings(IBackupSettings settings)
        {
            Service.SaveSettings(settings);
        }

        public static IBackupSchedule LoadSchedule(string planID)
        {
            return Service.LoadSchedule(planID);
        }

        public static void SaveSchedule(IBackupSchedule schedule)
        {
            Service.SaveSchedule(schedule);
        }

        public static IBackupPlan Clone(IBackupPlan plan)
        {
            return Service.Clone(plan);
        }

        public static IBackupPlan Load(string planID)
        {
            return Service.Load(planID);
        }

        public static void Save(IBackupPlan plan)
        {
            Service.Save(plan);
        }

        public static void Remove(IBackupPlan plan)
        {
            Service.Remove(plan);
        }

        public static IEnumerable<IBackupPlan> GetBackupPlans()
        {
            return Service.GetBackupPlans();
        }

        public static void LaunchGuestRestore(string planID)
        {
            Service.LaunchGuestRestore(planID);
        }

        public static void BackupNow(string planID, string arguments = null)
        {
            Service.BackupNow(planID, arguments);
        }

        public static void BackupNowUnscheduled(IBackupPlan plan)
        {
            Service.BackupNowUnscheduled(plan);
        }

        public static void BackupNow(IBackupPlan plan)
        {
            Service.BackupNow(plan);
        }

        public static void StopBackupProcess(string planID, string backupOrRestore)
        {
            Service.StopBackupProcess(planID, backupOrRestore);
        }

        public static string PlanPath { get { return Service.PlanPath; } }
        public static string BackupContainerFolder { get { return Service.BackupContainerFolder; } }
        public static string BackupStore { get { return Service.BackupStore; } }
        public static string UserStore { get { return Service.UserStore; } }
        public static string UserContainerStore { get { return Service.UserContainerStore; } }
        public static string GetBackupFilePath(IBackupPlan plan, string suffix)
        {
            return Service.GetBackupFilePath(plan, suffix);
        }

        public static IBackupErrors OpenErrorsRead(string planID)
        {
            return Service.OpenErrorsRead(planID);
        }

        public static IBackupErrors OpenErrorsWrite(string planID)
        {
            return Service.OpenErrorsWrite(planID);
        }

        public static void InitializingJob(string planID)
        {
            Service.InitializingJob(planID);
        }

        public static void CheckForInterruptedBackups()
        {
            Service.CheckForInterruptedBackups();
        }

        public static bool CheckForInterruptedBackup(IBackupPlan plan)
        {
            return Service.CheckForInterruptedBackup(plan);
        }

        public static void BeginJob(string planID, long totalSize)
        {
            Service.BeginJob(planID, totalSize);
        }

        public static void EndJob(string planID, string information)
        {
            Service.EndJob(planID, information);
        }

        public static void BeginFile(string planID, long fileSize, string file)
        {
            Service.BeginFile(planID, fileSize, file);
        }

        public static void Status(string planID, long jobAmountDone, long fileAmountDone)
        {
            Service.Status(planID, jobAmountDone, fileAmountDone);
        }

        public static void EndFile(string planID)
        {
            Service.EndFile(planID);
        }

        public static short GetProgress(string planID)
        {
            return Service.GetProgress(planID);
        }

        public static void GetDetailedProgress(string planID, out long size, out long done)
        {
            Service.GetDetailedProgress(planID, out size, out done);
        }

        public static void Message(string planID, int code, string message)
        {
            Service.Message(planID, code, message);
        }

        public static void FillSummary(string planID, uint filesSkipped, uint filesBackedUp, ulong spaceUsed)
        {
            Service.FillSummary(planID, filesSkipped, filesBackedUp, spaceUsed);
        }

        public static void GetFillSummary(string planID, out uint filesSkipped, out uint filesBackedUp, out ulong spaceUsed)
        {
            Service.GetFillSummary(planID, out filesSkipped, out filesBackedUp, out spaceUsed);
        }

        public static bool IsInProgress(string planID)
        {
            return Service.IsInProgress(planID);
        }

        public static bool IsAnyBackupInProgress()
        {
            return Service.IsAnyBackupInProgress();
        }

        public static DateTime? LastBackup(string planID)
        {
            return Service.LastBackup(planID);
        }

        public static string[] GetAllBackupPlanIDs()
        {
            return Service.GetAllBackupPlanIDs();
        }

        public static void GetDeviceFriendlyNameByPlanID(string planID, out string deviceName, out string deviceName2)
        {
            Service.GetDeviceFriendlyNameByPlanID(planID, out deviceName, out deviceName2);
        }

        public static void GetVolumeDriveLetterByPlanID(string planID, out string driveLetter)
        {
            Service.GetVolumeDriveLetterByPlanID(planID, out driveLetter);
        }

        public static void GetBackupInfoByPlanID(string planID, out string deviceName, out string deviceName2, out DateTime? lastbackup, out bool isInProgress)
        {
            Service.GetBackupInfoByPlanID(planID, out deviceName, out deviceName2, out lastbackup, out isInProgress);
        }

        public static void BackupStarted(string device)
        {
            Service.BackupStarted(device);
        }

        public static void BackupComplete(string device)
        {
            Service.BackupComplete(device);
        }

        public static void TargetIsMissing(string device)
        {
            Service.TargetIsMissing(device);
        }

        public static void TargetIsFull(string device)
        {
            Service.TargetIsFull(device);
        }

        public static void BackupFailed(string device)
        {
            Service.BackupFailed(device);
        }

        public static void AuthenticationFailed(string device)
        {
            Service.AuthenticationFailed(device);
        }

        public static void SoftwareUpdateAvailable()
        {
            Service.SoftwareUpdateAvailable();
        }

        public static void TargetIsLocked(string device)
        {
            Service.TargetIsLocked(device);
        }

        public static void TargetIsFullPrune(string device)
        {
            Service.TargetIsFullPrune(device);
        }

        public static void EngineInitError(string device)
        {
            Service.EngineInitError(device);
        }
    }
}
