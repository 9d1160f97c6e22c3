using System;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
	/// <summary>
	/// This class contains metadata information retrieved from the device for a given user.
	/// </summary>
	///
	[Serializable]
	[DataContract]
	public class MetaDbInfoItem
	{
        #region Serializable Information

        /// <summary>
        /// Metadata item. Deleted items are still reported, so callers must check IsDeleted.
        /// </summary>
        [DataMember(Name = "deleted")]
        public bool IsDeleted { get; set; }
        [DataMember(Name = "path")]
        public string ParentPath { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Times are signed ints. Wrapping classes clamp negative values to 0.
        /// </summary>
        [DataMember(Name = "modified")]
        public int Modified { get; set; }
        [DataMember(Name = "last_updated")]
        public int LastUpdated { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Path of this item (can be either a file or directory).
        /// </summary>
        public string Path
        {
            get
            {
                return FullPath;
            }
        }

        public string FullPath
        {
            get
            {
                // Joins the parent path and name. For example, "/a" and "b" give "/a/b". A null
                // parent gives "/b".
                return ParentPath + "/" + Name;
            }
        }

        public override string ToString()
        {
            return FullPath;
        }

        #endregion

    }

    /// <summary>
    /// A directory record. It adds nothing to the base item.
    /// </summary>
    [Serializable]
    [DataContract(Name = "dirs")]
    public class MetaDbInfoDir : MetaDbInfoItem
    {
    }

    [Serializable]
    [DataContract(Name = "files")]
    public class MetaDbInfoFile : MetaDbInfoItem
    {
        [DataMember(Name = "size")]
        public ulong Size { get; set; }
    }

    [Serializable]
    [DataContract]
    public class MetaDbInfo
    {

        #region Serializable Information

        [DataMember(Name = "generated_time")]
        public int GeneratedTime { get; set; }
        /// <summary>
        /// Nullable, so a reply without this field can be told apart from one with 0.
        /// </summary>
        [DataMember(Name = "last_updated_db_time")]
        public int? LastDbUpdateTime { get; set; }
        [DataMember(Name = "last_purge_time")]
        public int? LastPurgeTime { get; set; }
        [DataMember(Name = "files")]
        public MetaDbInfoFile[] Files { get; set; }
        [DataMember(Name = "dirs")]
        public MetaDbInfoDir[] Directories { get; set; }
        [DataMember(Name = "error_code")]
        public int ErrorCode { get; set; }
        [DataMember(Name = "http_status_code")]
        public int HTTPStatusCode { get; set; }
        [DataMember(Name = "error_id")]
        public int ErrorID { get; set; }

        #endregion
    }

	/// <summary>
	/// Wrapper for replies under a "metadb_info" key.
	/// </summary>
	[DataContract]
	public class MetaDbInfoRoot
	{
		[DataMember(Name = "metadb_info")]
		public MetaDbInfo Info { get; set ;}
	}
 
    /// <summary>
    /// A metadb context allows the managing of a metadatabase. Should only be used if you know what you are doing.
    /// </summary>
    public struct MetaDbInfoContext
    {
        private int _fileRowCount;          // number of file rows
        private int _fileRowOffset;         // offset for file row to get at next
        private int _directoryRowCount;     // number of directory rows
        private int _directoryRowOffset;    // offset for directory row to get at next
        private int? _lastDbUpdateTime;      // time of last database update
        private bool _moreMetaDbInfo;       // more metadb info to get?

        /// <summary>
        /// Instantiate a meta db context
        /// </summary>
        /// <param name="fileCount">number of files to get per call</param>
        /// <param name="directoryCount">number of directories to get per call</param>
        public MetaDbInfoContext(int fileCount, int directoryCount)
        {
            // The counts are the page sizes. The offsets start at 0 and are moved on by internal
            // code after each page.
            _fileRowCount = fileCount;
            _directoryRowCount = directoryCount;
            _fileRowOffset = 0;
            _directoryRowCount = directoryCount;
            _directoryRowOffset = 0;
            _lastDbUpdateTime = null;
            // Starts as true so the first fetch always runs.
            _moreMetaDbInfo = true;
        }

        internal int FileRowCount
        {
            get
            {
                return _fileRowCount;
            }
        }
        internal int FileRowOffset
        {
            get
            {
                return _fileRowOffset;
            }
            set
            {
                _fileRowOffset = value;
            }
        }
        internal int DirectoryRowCount
        {
            get
            {
                return _directoryRowCount;
            }
        }
        internal int DirectoryRowOffset
        {
            get
            {
                return _directoryRowOffset;
            }
            set
            {
                _directoryRowOffset = value;
            }
        }
        /// <summary>
        /// Null until a page has been read.
        /// </summary>
        public int? LastDbUpdateTime
        {
            get
            {
                return _lastDbUpdateTime;
            }
            internal set
            {
                _lastDbUpdateTime = value;
            }
        }
        public bool MoreMetaDbInfo
        {
            get
            {
                return _moreMetaDbInfo;
            }
            internal set
            {
                _moreMetaDbInfo = value;
            }
        }

    }

}
