/*
 * Data contracts for file-related replies: single-file info, listing entries under a file element,
 * a modification-time reply, download error details, and login, logout and licence acceptance
 * replies. The XML-shaped types set Namespace "" and Order to fix the element sequence.
 * FileContents carries only error details and is read through FileContentsRoot from a
 * "file_contents" member.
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
    [DataContract(Name = "file", Namespace = "")]
    public class OrionFileInfo
    {
        #region Serializable Information

        [DataMember(Name = "is_dir", Order = 1)]
        public bool IsDir { get; set; }
        [DataMember(Name = "size", Order = 2)]
        public long Size { get; set; }
        /// <summary>
        /// Only the full path is carried; the concrete records split it into parent and name.
        /// </summary>
        [DataMember(Name = "path", Order = 3)]
        public string Path { get; set; }
        [DataMember(Name = "mtime", Order = 4)]
        public uint ModifiedTime { get; set; }
        [DataMember(Name = "ctime", Order = 5)]
        public uint CreationTime { get; set; }

        #endregion
    }

    [DataContract(Name = "entry", Namespace = "")]
    public class FileComponentEntry
    {
        #region Serializable Information

        /// <summary>
        /// is_dir is read as a string here, unlike the bool in the dir entries; DirListing adds
        /// these entries as files without looking at it.
        /// </summary>
        [DataMember(Name = "is_dir", Order = 1)]
        public string IsDir { get; set; }
        [DataMember(Name = "size", Order = 2)]
        public long Size { get; set; }
        /// <summary>
        /// The lowercase property name is the one the concrete file record reads.
        /// </summary>
        [DataMember(Name = "path", Order = 3)]
        public string path { get; set; }
        [DataMember(Name = "name", Order = 4)]
        public string Name { get; set; }
        [DataMember(Name = "mtime", Order = 5)]
        public uint ModifiedTime { get; set; }
        [DataMember(Name = "ctime", Order = 6)]
        public uint CreationTime { get; set; }

        #endregion
    }

    /// <summary>
    /// This class contains information retrieved from the device on a given child.
    /// </summary>
    /// 
    [KnownType(typeof(FileComponentEntry))]
    [CollectionDataContract(Name = "file", Namespace = "", ItemName = "entry")]
    public class FileComponentEntries : List<FileComponentEntry>
    {
    }


    /// <summary>
    /// This class contains information retrieved from the device on a given file.
    /// </summary>
    /// 
    [DataContract(Name = "file", Namespace = "")]
    public class FileMTime
    {
        #region Serializable Information

        /// <summary>
        /// status then mtime, the same shape as Dir but under a file element.
        /// </summary>
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
        [DataMember(Name = "mtime", Order = 2)]
        public uint MTime { get; set; }

        #endregion
    }

	/// <summary>
	/// This class contains file download information retrieved from the device for a given file.
	/// </summary>
	///
	[Serializable]
	[DataContract]
	public class FileContents
	{
        #region Serializable Information

        /// <summary>
        /// The numeric fields are ints, so any member absent from the reply reads as 0.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }
        [DataMember(Name = "error_code")]
        public int ErrorCode { get; set; }
        [DataMember(Name = "http_status_code")]
        public int HTTPStatusCode { get; set; }
        [DataMember(Name = "error_id")]
        public int ErrorID { get; set; }

        #endregion
    }

    [DataContract]
	public class FileContentsRoot
	{
		/// <summary>
		/// Unwraps the "file_contents" member into FileContents.
		/// </summary>
		[DataMember(Name = "file_contents")]
		public FileContents Info { get; set ;}
	}

    [DataContract(Name = "local_login", Namespace = "")]
    internal class LocalLogin
    {
        /// <summary>
        /// A local login reply gives a status and a server name.
        /// </summary>
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
        [DataMember(Name = "wd2go_server", Order = 2)]
        public string WD2GoServer { get; set; }
    }

    [DataContract(Name = "login", Namespace = "")]
    internal class Login
    {
        /// <summary>
        /// A login reply gives a status and the user id.
        /// </summary>
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
        [DataMember(Name = "user_id", Order = 2)]
        public string UserId { get; set; }
    }

    [DataContract(Name = "logout", Namespace = "")]
    internal class Logout
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
    }

    [DataContract(Name = "eula_acceptance", Namespace = "")]
    internal class EulaAcceptance
    {
        /// <summary>
        /// Acceptance arrives as text, not as a bool.
        /// </summary>
        [DataMember(Name = "accepted", Order = 1)]
        public string Accepted { get; set; }
    }

}
