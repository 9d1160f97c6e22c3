/*
 * Per-share storage usage contracts: each ShareUsageEntry gives a share's total usage and its
 * split into video, photos, music and other as unsigned values, with Order fixing the member
 * sequence.
 */
using System.Collections.Generic;

using System.Runtime.Serialization;



namespace WDOrionAPI.Serializable

{



    [DataContract(Name = "share", Namespace = "")]

    public class ShareUsageEntry

    {



        [DataMember(Name = "sharename", Order = 1)]

        public string ShareName { get; set; }



        [DataMember(Name = "usage", Order = 2)]

        public ulong Usage { get; set; }



        [DataMember(Name = "video", Order = 3)]

        public ulong Video { get; set; }



        [DataMember(Name = "photos", Order = 4)]

        public ulong Photos { get; set; }



        [DataMember(Name = "music", Order = 5)]

        public ulong Music { get; set; }



        [DataMember(Name = "other", Order = 6)]

        public ulong Other { get; set; }

    }



    /// <summary>
    /// Reads a shares collection whose items are each a share element.
    /// </summary>
    [KnownType(typeof(ShareUsageEntry[]))]

    [CollectionDataContract(Name = "shares", Namespace = "", ItemName = "share")]

    internal class ShareUsageEntries : List<ShareUsageEntry>

    {

    }



    /// <summary>
    /// Collection named storage_usage whose items, each named shares, are read as ShareUsageEntry
    /// objects.
    /// </summary>
    [CollectionDataContract(Name = "storage_usage", Namespace = "", ItemName = "shares")]

    [KnownType(typeof(ShareUsageEntry[]))]

    internal class ShareUsageEntriesParent : List<ShareUsageEntry>

    {

    }

}
