using System.IO;
using ObsaVio.Backup.Interfaces;

namespace ObsaVio.Backup
{
    /// <summary>
    /// A job of one plan is in progress while its marker file, &lt;plan ID&gt;&lt;kind&gt; in the plan folder, exists;
    /// so any process can see a job that a crashed process left behind.
    /// </summary>
    public class FileBasedJobStatus : IJobStatus
    {
        readonly string markerFile;

        FileBasedJobStatus(IBackupPlan plan, string kind)
        {
            markerFile = BackupServices.BackupPlanService.GetBackupFilePath(plan, kind);
        }

        public static IJobStatus CreateBackupJob(IBackupPlan plan)
        {
            return new FileBasedJobStatus(plan, ".backup_job");
        }

        public static IJobStatus CreateDiskCleanupJob(IBackupPlan plan)
        {
            return new FileBasedJobStatus(plan, ".cleanup_job");
        }

        public void Start()
        {
            File.WriteAllText(markerFile, string.Empty);
        }

        public void Finish()
        {
            File.Delete(markerFile);
        }

        public bool IsInProgress { get { return File.Exists(markerFile); } }
    }
}
