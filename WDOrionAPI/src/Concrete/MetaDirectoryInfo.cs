/*
 * Holds metadatabase records for directories and files, each with a path, modification time and
 * deleted flag; files also have a parent path, name and size. Constructors adapt listing
 * components, serialized metadatabase items, device info entries or plain strings. All properties
 * are publicly settable, and constructors that start from strings leave some of them at defaults.
 */
using System;
using System.Collections.Generic;

using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{

    /// <summary>
    /// This class contains device directory information.
    /// </summary>
    /// 
    public class MetaDirectoryInfo
    {
        protected MetaDirectoryInfo()
        { }

        /// <summary>
        /// Path takes the component's FullPath, which for a DirComponent built from listing values
        /// ends in "/", for example "/a/b/".
        /// </summary>
        public MetaDirectoryInfo(DirComponent dir)
        {
            Path = dir.FullPath;
            Modified = dir.ModifiedTime;
            IsDeleted = false;
            Files = new List<MetaFileInfo>();
        }

        public MetaDirectoryInfo(MetaDbInfoDir dir)
        {
            // The serialized time is a signed int; a negative value such as -1 is clamped to 0
            // before the cast to uint.
            Modified = (uint) (dir.Modified < 0 ? 0 : dir.Modified);
            IsDeleted = dir.IsDeleted;
            // dir.Path already returns parent plus "/" plus name. With parent "/a" and name "b",
            // this gives "/a/b".
            Path = dir.Path;
            Files = new List<MetaFileInfo>();
        }

        /// <summary>
        /// The device entry has no deleted flag, so the record starts as not deleted.
        /// </summary>
        public MetaDirectoryInfo(DirInfoEntry dir)
        {
            Path = dir.Path;
            Modified = dir.ModifiedTime;
            IsDeleted = false;
            Files = new List<MetaFileInfo>();
        }

        /// <summary>
        /// Files stays null with this constructor and the next one; only the three adapting
        /// constructors create an empty list.
        /// </summary>
        public MetaDirectoryInfo(string path)
        {
            Path = path;
            Modified = 0;
            IsDeleted = false;
        }

        public MetaDirectoryInfo(string path, uint modified, bool isDeleted)
        {
            Path = path;
            Modified = modified;
            IsDeleted = isDeleted;
        }

        public List<MetaFileInfo> Files
        {
            get; set;
        }

        public string Path
        {
            get; set;
        }
        public bool IsDeleted
        {
            get; set;
        }
        public uint Modified
        {
            get; set;
        }
    }

    public class MetaFileInfo
    {
        /// <summary>
        /// Leaves every string null, Size and Modified 0 and IsDeleted false until set.
        /// </summary>
        public MetaFileInfo()
        {}

        /// <summary>
        /// Fields are copied from the component, and the record always starts as not deleted.
        /// </summary>
        public MetaFileInfo(FileComponent file)
        {
            Path = file.Path;
            Name = file.Name;
            FullPath = file.FullPath;
            Size = file.Size;
            IsDeleted = false;
            Modified = file.ModifiedTime;
        }
        public MetaFileInfo(MetaDbInfoFile file)
        {
            // file.Path already includes the name, so Path takes the parent and FullPath the whole.
            Path = file.ParentPath;
            Name = file.Name;
            Size = file.Size;
            // Negative serialized times are clamped to 0, as for directories.
            Modified = (uint)(file.Modified < 0 ? 0 : file.Modified);
            IsDeleted = file.IsDeleted;
            FullPath = file.Path;
        }

        public MetaFileInfo(OrionFileInfo file)
        {
            FullPath = file.Path;
            Size = (ulong) (file.Size < 0 ? 0 : file.Size);
            Modified = file.ModifiedTime;
            IsDeleted = false;
            FullPath.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());
            // Parent and name are split from the full path: "/a/b.txt" gives Path "/a" and Name
            // "b.txt".
            Path = System.IO.Path.GetDirectoryName(FullPath).Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "/");
            Name = System.IO.Path.GetFileName(FullPath);
        }

        public MetaFileInfo(string fullPath)
        {
            FullPath = fullPath;
            Modified = 0;
            IsDeleted = false;
            Size = 0;
            // Splits at the last "/": "/a/b.txt" gives Path "/a" and Name "b.txt", "/x" gives Path
            // "" and Name "x", and with no slash at all Path and Name stay null.
            int lastSlash = fullPath.LastIndexOf("/");
            if (lastSlash != -1)
            {
                Path = fullPath.Substring(0, lastSlash);
                Name = fullPath.Substring(lastSlash + 1);
            }
        }

        public MetaFileInfo(string fullPath, uint modified, bool isDeleted, ulong size)
        {
            FullPath = fullPath;
            Modified = modified;
            IsDeleted = isDeleted;
            Size = size;
            // Same split rule as the constructor above, so a path with no "/" leaves Path and Name
            // null.
            int lastSlash = fullPath.LastIndexOf("/");
            if (lastSlash != -1)
            {
                Path = fullPath.Substring(0, lastSlash);
                Name = fullPath.Substring(lastSlash + 1);
            }
        }

        public string Path
        {
            get; set;
        }
        public string Name
        {
            get; set;
        }
        public string FullPath
        {
            get; set;
        }
        public bool IsDeleted
        {
            get; set;
        }
        public uint Modified
        {
            get; set;
        }
        public ulong Size
        {
            get; set;
        }
    }
}
