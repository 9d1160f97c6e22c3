using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ObsaVio.Backup
{
    public interface IBackupSource : IComparable<IBackupSource>
    {
        string ID { get; }
        IEnumerable<string> IncludedPaths { get; }
    }

    /// <summary>
    /// A library, folder or file that a source includes or excludes.
    /// </summary>
    public interface IBackupItem : IComparable<IBackupItem>
    {
        bool Included { get; }
    }

    public interface IBackupLibrary : IBackupItem
    {
        string Name { get; }
        IEnumerable<string> IncludedPaths { get; }
        IEnumerable<string> TryGetIncludedPaths { get; }
    }

    public interface IBackupFolder : IBackupItem
    {
        string Path { get; }
    }

    /// <summary>
    /// A file: Path is its folder, Name its name.
    /// </summary>
    public interface IBackupFile : IBackupFolder
    {
        string Name { get; }
    }

    /// <summary>
    /// Items sort by their key without regard to case. A folder's key is its path, so a folder sorts after
    /// every folder that holds it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class BackupItem : IBackupItem
    {
        [DataMember(Name = "included")]
        public bool Included { get; set; }

        protected virtual string Key { get { return String.Empty; } }

        public int CompareTo(IBackupItem other)
        {
            BackupItem item = other as BackupItem;
            return item == null ? 1 : String.Compare(Key, item.Key, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A named group of folders, such as Documents; its folders are stored with it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class BackupLibrary : BackupItem, IBackupLibrary
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "paths")]
        public List<string> Paths { get; set; }

        public IEnumerable<string> IncludedPaths { get { return Paths; } }

        public IEnumerable<string> TryGetIncludedPaths { get { return Paths ?? new List<string>(); } }

        protected override string Key { get { return Name; } }
    }

    [Serializable]
    [DataContract]
    public class BackupFolder : BackupItem, IBackupFolder
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }

        protected override string Key { get { return Path; } }
    }

    [Serializable]
    [DataContract]
    public class BackupFile : BackupFolder, IBackupFile
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        // '|' is in no path, so a file never takes the place of a folder.
        protected override string Key { get { return Path + "|" + Name; } }
    }
}
