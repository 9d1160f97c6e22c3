/*
 * Holds one listed entry's name, size and modified time as a FILETIME value, which
 * LastModifiedTime converts to local time. A name ending in a backslash marks a folder, which
 * CalculateRestoreSize uses to skip folders. The name-only constructor sets time and size to zero.
 */
namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;

    using WDTransport.Functions;

    #endregion

    public class FileData
    {
        internal FileData(string name, long modifiedTime, long size)
        {
            Name = name;
            LastModifiedFileTime = modifiedTime;
            Size = size;
        }

        internal FileData(string name)
            : this(name, 0, 0)
        {
        }

        public bool IsFolder
        { 
            get
            { 
                return Name.EndsWith(@"\");
            }
        }

        public string Name { get; protected set; }
        public DateTime LastModifiedTime 
        {
            get
            { 
                return DateTime.FromFileTime(LastModifiedFileTime);
            } 
        }
        public long LastModifiedFileTime { get; protected set; }
        public long Size { get; protected set; }
    }
}
