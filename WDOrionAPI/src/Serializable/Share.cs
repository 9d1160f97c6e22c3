/*
 * Data contracts for a share listing: SharesRoot holds a "shares" member, whose Shares object
 * holds the "share" array, and each Share maps one entry's named members onto properties. Several
 * flags, such as read_only and dynamic_volume, are kept as raw strings, so callers must interpret
 * their text themselves.
 */
using System;


using System.Linq;

using System.Runtime.Serialization;





namespace WDOrionAPI.Serializable

{
    [DataContract]

    public class Share

    {

        [DataMember(Name = "share_name")]

        public string ShareName { get; set; }



        [DataMember(Name = "description")]

        public string Description { get; set; }



        [DataMember(Name = "size")]

        public ulong Size { get; set; }



        [DataMember(Name = "remote_access")]

        public bool RemoteAccess { get; set; }



        [DataMember(Name = "public_access")]

        public bool PublicAccess { get; set; }



        [DataMember(Name = "media_serving")]

        public string MediaServing { get; set; }



        [DataMember(Name = "volume_id")]

        public string VolumeID { get; set; }



        [DataMember(Name = "dynamic_volume")]

        public string DynamicVolume { get; set; }



        [DataMember(Name = "capacity")]

        public string Capacity { get; set; }



        [DataMember(Name = "read_only")]

        public string ReadOnly { get; set; }



        [DataMember(Name = "usb_handle")]

        public string USBHandle { get; set; }



        [DataMember(Name = "file_system_type")]

        public string FileSystemType { get; set; }

        /// <summary>
        /// Raw list of per-user access entries for the share; it stays null when the payload
        /// carries no share_access member.
        /// </summary>
        [DataMember(Name = "share_access")]

        public ShareAccess[] ShareAccesses { get; set; }



        /// <summary>
        /// Returns the first access entry. An empty array gives null. A null array makes
        /// FirstOrDefault throw ArgumentNullException, which is caught and turned into a new
        /// ShareAccess with all-null fields.
        /// </summary>
        public ShareAccess ShareAccess

        {

            get

            {

                try

                {

                    return ShareAccesses.FirstOrDefault();

                }

                catch (ArgumentNullException)

                {

                    return new ShareAccess();

                }

            }

        }



    }



    [DataContract]

    internal class Shares

    {

        [DataMember(Name = "share")]

        public Share[] shares { get; set; }

    }



    [DataContract]

    internal class SharesRoot

    {

        [DataMember(Name = "shares")]

        public Shares Shares { get; set; }

    }

}
