namespace ObsaVio.Backup {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Runtime.Serialization.DataContractAttribute(Name="NotificationType", Namespace="http://schemas.datacontract.org/2004/07/ZaldeLixService")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public enum NotificationType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JobStarted = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JobEnded = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AuthenticationFailed = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TargetMissing = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TargetFull = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BackupFailed = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SoftwareUpdateAvailable = 7,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        TargetLocked = 8,

        /// Target has become out of space during pruning.
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TargetFullPrune = 9,
    }
}

namespace ObsaVio.Backup {
    using System.CodeDom.Compiler;
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;
    
    
    /// <summary>
    /// Contract definition for the ZaldeLixService 
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.backupservice.example/backup", ConfigurationName="ServiceReference1.IZaldeLixService")]
    public interface IZaldeLixService {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/PauseJobSchedule")]
        void PauseJobSchedule();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/ResumeJobSchedule")]
        void ResumeJobSchedule();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/IsJobSchedulePaused", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/IsJobSchedulePausedResponse")]
        bool IsJobSchedulePaused();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/BackupStarted", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/BackupStartedResponse")]
        void BackupStarted(string device);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/BackupComplete", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/BackupCompleteResponse")]
        void BackupComplete(string device);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/TargetIsMissing", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/TargetIsMissingResponse")]
        void TargetIsMissing(string device);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/TargetIsFull", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/TargetIsFullResponse")]
        void TargetIsFull(string device);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/BackupFailed", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/BackupFailedResponse")]
        void BackupFailed(string device);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/AuthenticationFailed", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/AuthenticationFailedResponse")]
        void AuthenticationFailed(string device);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/SoftwareUpdateAvailable", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/SoftwareUpdateAvailableResponse")]
        void SoftwareUpdateAvailable();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/TargetIsLocked", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/TargetIsLockedResponse")]
        void TargetIsLocked(string device);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/TargetIsFullPrune", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/TargetIsFullPruneResponse")]
        void TargetIsFullPrune(string device);

        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/EngineInitError", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/EngineInitErrorResponse")]
        void EngineInitError(string device);

        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/PopNotification", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/PopNotificationResponse")]
        bool PopNotification(out ObsaVio.Backup.NotificationType ntype, out string title, out string message, out string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/InitJob")]
        void InitJob(string planID);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/BeginJob")]
        void BeginJob(string planID, long totalSize);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/EndJob")]
        void EndJob(string planID, string information);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/BeginFile")]
        void BeginFile(string planID, long fileSize, string file);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/Status")]
        void Status(string planID, long jobAmountDone, long fileAmountDone);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/EndFile")]
        void EndFile(string planID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/GetProgress", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/GetProgressResponse")]
        short GetProgress(string planID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/GetDetailedProgress", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/GetDetailedProgressResponse")]
        void GetDetailedProgress(string planID, out long size, out long done);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/Message")]
        void Message(string planID, int code, [System.ServiceModel.MessageParameterAttribute(Name="message")] string message1);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.backupservice.example/backup/IZaldeLixService/FillSummary")]
        void FillSummary(string planID, uint filesSkipped, uint filesBackedUp, ulong spaceUsed);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/GetFillSummary", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/GetFillSummaryResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="filesSkipped")]
        uint GetFillSummary(out uint filesBackedUp, out ulong spaceUsed, string planID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/IsInProgress", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/IsInProgressResponse")]
        bool IsInProgress(string planID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/IsAnyBackupInProgress", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/IsAnyBackupInProgressResponse")]
        bool IsAnyBackupInProgress();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/LastBackup", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/LastBackupResponse")]
        System.Nullable<System.DateTime> LastBackup(string planID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/GetAllBackupPlanIDs", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/GetAllBackupPlanIDsResponse")]
        string[] GetAllBackupPlanIDs();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/GetDeviceFriendlyNameByPlanID", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/GetDeviceFriendlyNameByPlanIDRespons" +
            "e")]
        void GetDeviceFriendlyNameByPlanID(string planID, out string name, out string name2);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/GetVolumeDriveLetterByPlanID", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/GetVolumeDriveLetterByPlanIDResponse")]
        void GetVolumeDriveLetterByPlanID(string planID, out string deviceLetter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/GetBackupInfoByPlanID", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/GetBackupInfoByPlanIDResponse")]
        void GetBackupInfoByPlanID(string planID, out string deviceName, out string deviceName2, out System.Nullable<System.DateTime> lastbackup, out bool isInProgress);

        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/BackupNow", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/BackupNowResponse")]
        void BackupNow(string planID, string arguments = null);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.backupservice.example/backup/IZaldeLixService/StopBackupProcess", ReplyAction="http://www.backupservice.example/backup/IZaldeLixService/StopBackupProcessResponse")]
        void StopBackupProcess(string planID, string backupOrRestore);
    }
}
