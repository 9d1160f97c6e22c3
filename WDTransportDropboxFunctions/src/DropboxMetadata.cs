using System.Runtime.Serialization;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// A file or folder as the metadata call gives it; a folder listed has its entries in
    /// Contents.
    /// </summary>
    [DataContract]
    public class DropboxMetadata
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "is_dir")]
        public bool IsDir { get; set; }

        [DataMember(Name = "bytes")]
        public ulong Bytes { get; set; }

        /// <summary>
        /// As "Tue, 19 Jul 2011 21:55:38 +0000".
        /// </summary>
        [DataMember(Name = "modified")]
        public string Modified { get; set; }

        [DataMember(Name = "contents")]
        public DropboxMetadata[] Contents { get; set; }
    }

    [DataContract]
    public class DropboxAccountInfo
    {
        [DataMember(Name = "quota_info")]
        public DropboxQuotaInfo QuotaInfo { get; set; }
    }

    /// <summary>
    /// Bytes: the quota, and what the account's own and shared files use of it.
    /// </summary>
    [DataContract]
    public class DropboxQuotaInfo
    {
        [DataMember(Name = "quota")]
        public ulong Quota { get; set; }

        [DataMember(Name = "normal")]
        public ulong Normal { get; set; }

        [DataMember(Name = "shared")]
        public ulong Shared { get; set; }
    }
}
