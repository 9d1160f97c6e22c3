/*
 * Data contracts for directory replies. Dir carries a status and modification time, and
 * DirInfoEntry and DirComponentEntry each describe one child. The two collection types read a list
 * of those entries from a dir element with entry items. An empty Namespace lets the elements match
 * without any XML namespace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// This class contains information retrieved from the device on a given child.
    /// </summary>
    /// 
    [DataContract(Name = "dir", Namespace = "")]
    public class Dir
    {

        #region Serializable Information

        /// <summary>
        /// Order fixes the element sequence: status comes before mtime.
        /// </summary>
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
        [DataMember(Name = "mtime", Order = 2)]
        public uint MTime { get; set; }

        #endregion
    }

    [DataContract(Name = "entry", Namespace = "")]
    public class DirInfoEntry
    {
        #region Serializable Information

        /// <summary>
        /// The short entry holds only the full path, the directory flag and the modification time.
        /// </summary>
        [DataMember(Name = "is_dir", Order = 1)]
        public bool IsDir { get; set; }
        [DataMember(Name = "path", Order = 2)]
        public string Path { get; set; }
        [DataMember(Name = "mtime", Order = 3)]
        public uint ModifiedTime { get; set; }

        #endregion
    }

    /// <summary>
    /// Both collection types use element name dir and item name entry, so the same reply can be
    /// read into either; the chosen type decides whether size, name and ctime are picked up.
    /// </summary>
    [KnownType(typeof(DirInfoEntry[]))]
    [CollectionDataContract(Name="dir", Namespace="", ItemName = "entry")]
    public class DirInfoEntries : List<DirInfoEntry>
    {
    }

    /// <summary>
    /// The fuller entry keeps the parent path and name apart and adds size and creation time;
    /// DirListing uses IsDir to turn it into a directory or a file record.
    /// </summary>
    [DataContract(Name = "entry", Namespace = "")]
    public class DirComponentEntry
    {
        #region Serializable Information

        [DataMember(Name = "is_dir", Order = 1)]
        public bool IsDir { get; set; }
        /// <summary>
        /// Size is signed here, and the file record clamps negative values to 0.
        /// </summary>
        [DataMember(Name = "size", Order = 2)]
        public long Size { get; set; }
        [DataMember(Name = "path", Order = 3)]
        public string Path { get; set; }
        [DataMember(Name = "name", Order = 4)]
        public string Name { get; set; }
        [DataMember(Name = "mtime", Order = 5)]
        public uint ModifiedTime { get; set; }
        [DataMember(Name = "ctime", Order = 6)]
        public uint CreationsTime { get; set; }

        #endregion
    }

    [KnownType(typeof(DirComponentEntry[]))]
    [CollectionDataContract(Name = "dir", Namespace = "", ItemName = "entry")]
    public class DirComponentEntries : List<DirComponentEntry>
    {
    }
}
