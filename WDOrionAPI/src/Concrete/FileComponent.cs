/*
 * Turns the device's file descriptions (listing entries, file entries and single-file info) into
 * one file record with parent Path, Name, FullPath, byte Size and timestamps. Signed sizes from
 * the device are clamped so Size is never negative. CompareTo orders files by modification time,
 * as DirComponent does.
 */
using System;
using WDOrionAPI.Serializable;
using System.IO;

namespace WDOrionAPI.Concrete
{
    public class FileComponent
    {
        protected FileComponent()
        {}

        internal FileComponent(DirComponentEntry entry)
        {
            Path = entry.Path;
            Name = entry.Name;
            // Size arrives as a signed long; a negative value is clamped to 0 before the cast, so
            // -1 becomes 0 rather than wrapping to a huge ulong.
            Size = (ulong)(entry.Size < 0 ? 0 : entry.Size);
            ModifiedTime = entry.ModifiedTime;
            CreationTime = entry.CreationsTime;
            // Files get no trailing slash: Path "/a" and Name "b.txt" give "/a/b.txt".
            FullPath = Path + "/" + Name;
        }

        internal FileComponent(FileComponentEntry entry)
        {
            Path = entry.path;
            Name = entry.Name;
            Size = (ulong) (entry.Size < 0 ? 0 : entry.Size);
            ModifiedTime = entry.ModifiedTime;
            CreationTime = entry.CreationTime;
            FullPath = Path + "/" + Name;
        }

        internal FileComponent(OrionFileInfo entry)
        {
            FullPath = entry.Path;
            Size = (ulong)(entry.Size < 0 ? 0 : entry.Size);
            ModifiedTime = entry.ModifiedTime;
            CreationTime = entry.CreationTime;
            FullPath.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());
            // OrionFileInfo carries only a full path, so parent and name are split from it:
            // "/a/b.txt" gives Path "/a" and Name "b.txt".
            Path = System.IO.Path.GetDirectoryName(FullPath).Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "/");
            Name = System.IO.Path.GetFileName(FullPath);
        }

        /// <summary>
        /// Raw values are stored as given; size is already unsigned, so no clamping is done.
        /// </summary>
        internal FileComponent(string path, string name, ulong size, uint modified, uint creationTime)
        {
            Path = path;
            Name = name;
            Size = size;
            ModifiedTime = modified;
            CreationTime = creationTime;

            FullPath = Path + "/" + Name;
        }

        public string Path
        {
            get; protected set;
        }
        public string Name
        {
            get; protected set;
        }
        public string FullPath 
        {
            get; protected set;
        }
        public ulong Size
        {
            get; protected set;
        }
        public uint ModifiedTime
        {
            get; protected set;
        }
        public uint CreationTime
        {
            get; protected set;
        }

        /// <summary>
        /// Path, Name and Size are ignored here, so files with the same modification time compare
        /// as 0.
        /// </summary>
        public virtual int CompareTo(FileComponent entry)
        {
            return (ModifiedTime.CompareTo(entry.ModifiedTime));
        }
    }
}
