/*
 * Defines the plan contracts and the serializable BackupPlan, whose data-member names fix the JSON
 * keys of a stored plan. BackupPlan holds no selection logic itself: its included paths and
 * IsIncluded answers are forwarded to its Source, and a fresh plan gets a new ID plus an empty
 * target and source.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace ObsaVio.Backup
{
    public interface IBackupPlan
    {
        string ID { get; }
        IBackupTarget Target { get; }
        IEnumerable<string> IncludedPaths { get; }
        bool? IsGuestRestorePlan { get; }
        DateTime? LastBackup { get; }
        ISchedule Schedule { get; }
        bool IsIncluded(string path, string file);
    }

    /// <summary>
    /// What to restore: the files of the backup at BackupDateIndex in BackupStorePath that Source and
    /// IsIncluded select, to RestoreTo.
    /// </summary>
    public interface IRestorePlan
    {
        string BackupStorePath { get; }
        int BackupDateIndex { get; }
        IBackupSource Source { get; }
        bool IsIncluded(string path, string file);
        string RestoreTo { get; }
        bool IsPreview { get; }
    }

    /// <summary>
    /// One backup plan, stored as &lt;ID&gt;.backup_plan: what is backed up (source), where to (target) and when
    /// (schedule).
    /// </summary>
    [Serializable]
    [DataContract]
    public class BackupPlan : IBackupPlan
    {
        /// <summary>
        /// Runs only for new plans; DataContract deserialization skips constructors, so a loaded
        /// plan keeps its stored ID, target and source.
        /// </summary>
        public BackupPlan()
        {
            // Strips the hyphens of the GUID's text form, so 1b4e28ba-2fa1-11d2-883f-0016d3cca427
            // becomes 1b4e28ba2fa111d2883f0016d3cca427.
            this.ID = Regex.Replace(Guid.NewGuid().ToString(), @"\W|_", "");
            this.Target = new BackupTarget();
            this.Source = new BackupSource();
        }

        [DataMember(Name = "planID")]
        public string ID { get; set; }

        [DataMember(Name = "target")]
        public BackupTarget Target { get; set; }

        [DataMember(Name = "source")]
        public BackupSource Source { get; set; }

        [DataMember(Name = "schedule")]
        public Schedule Schedule { get; set; }

        [DataMember(Name = "isGuestRestorePlan")]
        public bool? IsGuestRestorePlan { get; set; }

        [DataMember(Name = "lastBackup")]
        public DateTime? LastBackup { get; set; }

        public IEnumerable<string> IncludedPaths { get { return Source.IncludedPaths; } }

        public bool IsIncluded(string path, string file) { return Source.IsIncluded(path, file); }

        /// <summary>
        /// Explicit implementations let the public properties keep their concrete types for
        /// serialization while the interface hands out IBackupTarget and ISchedule.
        /// </summary>
        IBackupTarget IBackupPlan.Target { get { return Target; } }

        ISchedule IBackupPlan.Schedule { get { return Schedule; } }
    }
}
