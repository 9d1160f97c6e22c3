/*
 * Passes every static call through, unchanged, to one ObsaVio.Backup.BackupPlanService object, so
 * callers need no reference to it. The calls fall into three groups: plan and schedule storage,
 * job progress keyed by plan ID, and outcome notices keyed by device. This class adds no checks,
 * state or ordering of its own, so any order the service needs between its job calls applies here
 * too.
 */
using System.Collections.Generic;

namespace ObsaVio.Backup.BackupServices
{
    /// <summary>
    /// The one instance of ObsaVio.Backup.BackupPlanService, called through static methods.
    /// </summary>
    public static class BackupPlanService
    {
        /// <summary>
        /// Read from Instance once, when this class is first used. Every later call goes to that
        /// same object, even if Instance would return another one afterwards.
        /// </summary>
        static readonly ObsaVio.Backup.BackupPlanService Service = ObsaVio.Backup.BackupPlanService.Instance;

        public static IBackupSchedule LoadSchedule(string planID)
        {
            return Service.LoadSchedule(planID);
        }

        public static void SaveSchedule(IBackupSchedule schedule)
        {
            Service.SaveSchedule(schedule);
        }

        public static IBackupPlan Load(string planID)
        {
            return Service.Load(planID);
        }

        public static IEnumerable<IBackupPlan> GetBackupPlans()
        {
            return Service.GetBackupPlans();
        }

        public static string PlanPath { get { return Service.PlanPath; } }

        /// <summary>
        /// FileBasedJobStatus passes kinds such as ".backup_job" and ".cleanup_job" as the suffix,
        /// so the path returned here names that plan's job marker file.
        /// </summary>
        public static string GetBackupFilePath(IBackupPlan plan, string suffix)
        {
            return Service.GetBackupFilePath(plan, suffix);
        }

        public static IBackupErrors OpenErrorsWrite(string planID)
        {
            return Service.OpenErrorsWrite(planID);
        }

        public static void InitializingJob(string planID)
        {
            Service.InitializingJob(planID);
        }

        public static bool CheckForInterruptedBackup(IBackupPlan plan)
        {
            return Service.CheckForInterruptedBackup(plan);
        }

        /// <summary>
        /// totalSize is passed on without any check; the same holds for the two amounts given to
        /// Status.
        /// </summary>
        public static void BeginJob(string planID, long totalSize)
        {
            Service.BeginJob(planID, totalSize);
        }

        public static void EndJob(string planID, string information)
        {
            Service.EndJob(planID, information);
        }

        public static void Status(string planID, long jobAmountDone, long fileAmountDone)
        {
            Service.Status(planID, jobAmountDone, fileAmountDone);
        }

        /// <summary>
        /// From here on, the notices name a device string rather than a plan ID; each one forwards
        /// its argument unchanged.
        /// </summary>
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
