/*
 * Builds a directory record from one of three sources: a listing entry with separate parent path
 * and name, an info entry carrying only a full path, or raw values. Each constructor fills Path,
 * Name and FullPath, and outside code can only read them. CompareTo orders directories by
 * modification time.
 */
using System;
using System.IO;

using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{
    public class DirComponent
    {
        protected DirComponent()
        {}

        internal DirComponent (DirComponentEntry entry)
        {
            Path = entry.Path;
            Name = entry.Name;
            ModifiedTime = entry.ModifiedTime;
            CreationTime = entry.CreationsTime;

            // Parent path and name are joined with a trailing slash, so Path "/a" and Name "b"
            // give FullPath "/a/b/".
            FullPath = Path + "/" + Name + "/";

        }

        internal DirComponent(DirInfoEntry entry)
        {
            FullPath = entry.Path;
            ModifiedTime = entry.ModifiedTime;
            FullPath.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());
            // The info entry has no separate name, so parent and last segment come from the full
            // path: "/a/b" gives Path "/a" and Name "b", and this FullPath has no trailing slash.
            Path = System.IO.Path.GetDirectoryName(FullPath).Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "/");
            Name = System.IO.Path.GetFileName(FullPath);
        }

        internal DirComponent(string path, string name, uint created, uint modified)
        {
            Path = path;
            Name = name;
            CreationTime = created;
            ModifiedTime = modified;
            FullPath = Path + "/" + Name + "/";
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
        public uint ModifiedTime
        {
            get; protected set;
        }
        public uint CreationTime
        {
            get; protected set;
        }
        /// <summary>
        /// Only ModifiedTime takes part, so two directories with equal times compare as 0 whatever
        /// their paths; a null argument throws.
        /// </summary>
        public virtual int CompareTo(DirComponent entry)
        {
            return (ModifiedTime.CompareTo(entry.ModifiedTime));
        }
    }
}
