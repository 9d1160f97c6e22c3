/*
 * Maps a share_names list with no namespace onto a List of ShareNamesShare, where each share
 * element gives a share name and a USB handle; Order keeps share_name before usb_handle.
 */
using System;

using System.Collections.Generic;


using System.Runtime.Serialization;





namespace WDOrionAPI.Serializable

{
    [DataContract(Name = "share", Namespace = "")]

    [KnownType(typeof(ShareNamesShare))]

    public class ShareNamesShare

    {

        [DataMember(Name = "share_name", Order = 1)]

        public string ShareName { get; set; }



        [DataMember(Name = "usb_handle", Order = 2)]

        public string USBHandle { get; set; }

    }



    [KnownType(typeof(ShareNamesShare[]))]

    [CollectionDataContract(Name = "share_names", Namespace = "", ItemName = "share")]

    public class ShareNames : List<ShareNamesShare>

    {

    }

}
