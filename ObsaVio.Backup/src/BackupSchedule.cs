/*
 * Holds the timing and status record of one backup plan as settable properties with no logic of
 * their own: when it last ran or missed a run, its schedule, an error code, a pruning window and
 * size figures.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using WDLog;

namespace ObsaVio.Backup
{
    /// <summary>
    /// Schedule is listed as a known type because the Schedule property is declared as the
    /// ISchedule interface, so a serializer needs the concrete type named.
    /// </summary>
    [KnownType(typeof(Schedule))]
    public class BackupSchedule : IBackupSchedule
    {
        public BackupSchedule()
        {
        }

        #region IBackupSchedule Members
        [DataMember(Name="PlanID")]
        public string ID { get; set; }

        /// <summary>
        /// Nullable, so a plan that never missed a run, or never ran, can hold no time at all.
        /// </summary>
        [DataMember(Name = "MissedBackup")]
        public DateTime? MissedBackup { get; set; }

        [DataMember(Name = "LastBackup")]
        public DateTime? LastBackup { get; set; }

        [DataMember(Name = "Schedule")]
        public ISchedule Schedule { get; set; }

        [DataMember(Name = "ErrorCode")]
        public int ErrorCode { get; set; }

        [DataMember(Name = "PruningBeginDate")]
        public DateTime PruningBeginDate { get; set; }

        [DataMember(Name = "PruningEndDate")]
        public DateTime PruningEndDate { get; set; }

        [DataMember(Name = "NumberOfFilesToBePruned")]
        public ulong NumberOfFilesToBePruned { get; set; }

        [DataMember(Name = "NextBkpSize")]
        public ulong NextBkpSize { get; set; }


        #endregion

    }
}
