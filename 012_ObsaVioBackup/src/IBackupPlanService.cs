using System;
using System.Collections.Generic;

namespace ObsaVio.Backup
{
    public interface IBackupPlanService
    {
        void PauseJobSchedule();
        void ResumeJobSchedule();
        bool IsJobSchedulePaused();
        IBackupSettings LoadSettings();
        void SaveSettings(IBackupSettings settings);
        IBackupSchedule LoadSchedule(string planID);
        void SaveSchedule(IBackupSchedule schedule);
        IBackupPlan Clone(IBackupPlan plan);
        IBackupPlan Load(string planID);
        void Save(IBackupPlan plan);
        void Remove(IBackupPlan plan);
        IEnumerable<IBackupPlan> GetBackupPlans();
        void LaunchGuestRestore(string planID);
        void BackupNow(string planID, string arguments = null);
        void BackupNowUnscheduled(IBackupPlan plan);
        void BackupNow(IBackupPlan plan);
        void StopBackupProcess(string planID, string backupOrRestore);
        string PlanPath { get; }
        string BackupContainerFolder { get; }
        string BackupStore { get; }
        string UserStore { get; }
        string UserContainerStore { get; }
        string GetBackupFilePath(IBackupPlan plan, string suffix);
        IBackupErrors OpenErrorsRead(string planID);
        IBackupErrors OpenErrorsWrite(string planID);
        void InitializingJob(string planID);
        void CheckForInterruptedBackups();
        bool CheckForInterruptedBackup(IBackupPlan plan);
        void BeginJob(string planID, long totalSize);
        void EndJob(string planID, string information);
        void BeginFile(string planID, long fileSize, string file);
        void Status(string planID, long jobAmountDone, long fileAmountDone);
        void EndFile(string planID);
        short GetProgress(string planID);
        void GetDetailedProgress(string planID, out long size, out long done);
        void Message(string planID, int code, string message);
        void FillSummary(string planID, uint filesSkipped, uint filesBackedUp, ulong spaceUsed);
        void GetFillSummary(string planID, out uint filesSkipped, out uint filesBackedUp, out ulong spaceUsed);
        bool IsInProgress(string planID);
        bool IsAnyBackupInProgress();
        DateTime? LastBackup(string planID);
        string[] GetAllBackupPlanIDs();
        void GetDeviceFriendlyNameByPlanID(string planID, out string deviceName, out string deviceName2);
        void GetVolumeDriveLetterByPlanID(string planID, out string driveLetter);
        void GetBackupInfoByPlanID(string planID, out string deviceName, out string deviceName2, out DateTime? lastbackup, out bool isInProgress);
        void BackupStarted(string device);
        void BackupComplete(string device);
        void TargetIsMissing(string device);
        void TargetIsFull(string device);
        void BackupFailed(string device);
        void AuthenticationFailed(string device);
        void SoftwareUpdateAvailable();
        void TargetIsLocked(string device);
        void TargetIsFullPrune(string device);
        void EngineInitError(string device);
    }
}
