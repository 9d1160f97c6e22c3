using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// Storage figures as unsigned whole numbers; a missing element leaves zero.
    /// </summary>
    [KnownType( typeof( ShareUsageEntries ) )]
    [DataContract( Name = "storage_usage", Namespace = "" )]
    public class StorageUsage
    {
        /// <summary>
        /// Size
        /// </summary>
        [DataMember( Name = "size", Order = 1 )]
        public ulong Size { get; set; }

        /// <summary>
        /// Usage
        /// </summary>
        [DataMember( Name = "usage", Order = 2 )]
        public ulong Usage { get; set; }

        /// <summary>
        /// Video usage
        /// </summary>
        [DataMember( Name = "video", Order = 3 )]
        public ulong Video { get; set; }

        /// <summary>
        /// Photos usage
        /// </summary>
        [DataMember( Name = "photos", Order = 4 )]
        public ulong Photos { get; set; }

        /// <summary>
        /// Music usage
        /// </summary>
        [DataMember( Name = "music", Order = 5 )]
        public ulong Music { get; set; }

        /// <summary>
        /// Other usage
        /// </summary>
        [DataMember( Name = "other", Order = 6 )]
        public ulong Other { get; set; }

        /// <summary>
        /// Details about Local Shares
        /// </summary>
        [DataMember( Name = "shares", Order = 7 )]
        public Collection<ShareUsageEntry> Shares { get; set; }
    }
}
