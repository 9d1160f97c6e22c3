using System;
using System.Runtime.Serialization;

namespace ObsaVio.Backup
{
    /// <summary>
    /// The state of a plan's runs, stored as &lt;ID&gt;.schedule: when it last ran, a missed run, the last error
    /// and what pruning needs.
    /// </summary>
    public interface IBackupSchedule
    {
        string ID { get; set; }
        DateTime? MissedBackup { get; set; }
        DateTime? LastBackup { get; set; }
        ISchedule Schedule { get; set; }
        int ErrorCode { get; set; }
        DateTime PruningBeginDate { get; set; }
        DateTime PruningEndDate { get; set; }
        ulong NumberOfFilesToBePruned { get; set; }
        ulong NextBkpSize { get; set; }
    }

    public interface ISchedule
    {
    }

    [Serializable]
    [DataContract]
    public class Schedule : ISchedule
    {
    }

    public interface IScheduleTrigger
    {
    }

    public interface IDailyTrigger
    {
    }

    [Flags]
    public enum DaysOfWeek
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64
    }
}
