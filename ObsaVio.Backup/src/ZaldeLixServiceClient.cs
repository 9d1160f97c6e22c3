using System;
using System.ComponentModel.Composition;
using System.Text.RegularExpressions;
using System.Security.Principal;

namespace ObsaVio.Backup
{
    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class ZaldeLixServiceClient : System.ServiceModel.ClientBase<IZaldeLixService>, IZaldeLixService
    {
        #region Factory
        internal static ZaldeLixServiceClient GetInstance()
        {
            WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
            string userIdentity = Regex.Replace(windowsIdentity.User.ToString(), @"\W|_", "");

            var address = new Uri(string.Format("net.pipe://localhost/www.norvenor.backup/{0}/backupservice/", userIdentity));
            return new ZaldeLixServiceClient(address);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs a new instance of the proxy for the backup service.
        /// </summary>
        private ZaldeLixServiceClient()
        {
        }

        /// <summary>
        /// Constructs a new instance of the proxy for the backup service.
        /// </summary>
        /// <param name="endpoint">The address of the backup service endpoint provided by the backup service.</param>
        private ZaldeLixServiceClient(Uri endpoint)
            : base(new System.ServiceModel.NetNamedPipeBinding(), new System.ServiceModel.EndpointAddress(endpoint))
        {
        }
        #endregion

        #region ZaldeLixService.IZaldeLixService
        public void PauseJobSchedule()
        {
            Channel.PauseJobSchedule();
        }

        public void ResumeJobSchedule()
        {
            Channel.ResumeJobSchedule();
        }

        public bool IsJobSchedulePaused()
        {
            return Channel.IsJobSchedulePaused();
        }        

        public void BackupStarted(string device)
        {
            Channel.BackupStarted(device);
        }

        public void BackupComplete(string device)
        {
            Channel.BackupComplete(device);
        }

        public void TargetIsMissing(string device)
        {
            Channel.TargetIsMissing(device);
        }

        public void TargetIsFull(string device)
        {
            Channel.TargetIsFull(device);
        }

        public void BackupFailed(string device)
        {
            Channel.BackupFailed(device);
        }

		public void AuthenticationFailed(string device)
		{
			Channel.AuthenticationFailed(device);
		}

        public void SoftwareUpdateAvailable()
        {
            Channel.SoftwareUpdateAvailable();
        }

        public void TargetIsLocked(string device)
        {
            Channel.TargetIsLocked(device);
        }

        public void TargetIsFullPrune(string device)
        {
            Channel.TargetIsFullPrune(device);
        }

		public void EngineInitError(string device)
		{
			Channel.EngineInitError(device);
		}

        public bool PopNotification(out NotificationType ntype, out string title, out string message, out string deviceName)
        {
            return Channel.PopNotification(out ntype, out title, out message, out deviceName);
        }
		
        public void InitJob(string planID)
        {
            Channel.InitJob(planID);
        }
 
        /// <summary>
        /// Sets the total data to backup. This value is used as a reference when reporting back the job progress.
        /// </summary>
        /// <param name="totalSize">Total bytes to backup.</param>
        public void BeginJob(string planID, Int64 totalSize)
        {
            Channel.BeginJob(planID, totalSize);
        }

        public void EndJob(string planID, string information)
        {
            Channel.EndJob(planID, information);
        }

        public void BeginFile(string planID, Int64 fileSize, string file)
        {
            Channel.BeginFile(planID, fileSize, file);
        }

        public void Status(string planID, Int64 jobAmountDone, Int64 fileAmountDone)
        {
            Channel.Status(planID, jobAmountDone, fileAmountDone);
        }

        public void EndFile(string planID)
        {
            Channel.EndFile(planID);
        }

        public Int16 GetProgress(string planID)
        {
            return Channel.GetProgress(planID);
        }

        public void GetDetailedProgress(string planID, out Int64 size, out Int64 done)
        {
            Channel.GetDetailedProgress(planID, out size, out done);
        }

        public void Message(string planID, Int32 code, string message1)
        {
            Channel.Message(planID, code, message1);
        }

        public void FillSummary(string planID, UInt32 filesSkipped, UInt32 filesBackedUp, UInt64 spaceUsed)
        {
            Channel.FillSummary(planID, filesSkipped, filesBackedUp, spaceUsed);
        }

        public UInt32 GetFillSummary(out UInt32 filesBackedUp, out UInt64 spaceUsed, string planID)
        {
            return Channel.GetFillSummary(out filesBackedUp, out spaceUsed, planID);
        }

        public bool IsInProgress(string planID)
        {
            return Channel.IsInProgress(planID);
        }
        public bool IsAnyBackupInProgress()
        {
            return Channel.IsAnyBackupInProgress();
        }
        public DateTime? LastBackup(string planID)
        {
            return Channel.LastBackup(planID);
        }


        #endregion

        #region IZaldeLixService Members


        public string[] GetAllBackupPlanIDs()
        {
            return Channel.GetAllBackupPlanIDs();
        }

        public void GetDeviceFriendlyNameByPlanID(string planID, out string deviceName, out string deviceName2)
        {
            Channel.GetDeviceFriendlyNameByPlanID(planID, out deviceName, out deviceName2);
        }

        public void GetVolumeDriveLetterByPlanID(string planID, out string driveLetter)
        {
            Channel.GetVolumeDriveLetterByPlanID(planID, out driveLetter);
        }

        public void GetBackupInfoByPlanID(string planID, out string deviceName, out string deviceName2, out DateTime? lastbackup, out bool isInProgress)
        {
            Channel.GetBackupInfoByPlanID(planID, out deviceName, out deviceName2, out lastbackup, out isInProgress);
        }

	
		public void BackupNow(string planID, string arguments = null)
		{
			Channel.BackupNow(planID, arguments);
		}

		public void StopBackupProcess(string planID, string backupOrRestore)
		{
			Channel.StopBackupProcess(planID, backupOrRestore);
		}

        #endregion
    }
}
