/*
 * Contracts for share permissions: ShareAccessRoot wraps a ShareAccessList, which pairs a share
 * name with its ShareAccess entries, each naming a user and that user's access. ShareAccessStatus
 * carries only a status string under the share_access name with no namespace.
 */
using System;


using System.Linq;

using System.Runtime.Serialization;





namespace WDOrionAPI.Serializable

{
    [DataContract(Name = "share_access", Namespace = "")]

    [KnownType(typeof(ShareAccess))]

    public class ShareAccessStatus

    {

        [DataMember(Name = "status", Order = 1)]

        public string Status { get; set; }

    }



    [DataContract]

    public class ShareAccess

    {

        [DataMember(Name = "user_id")]

        public string UserId { get; set; }



        [DataMember(Name = "username")]

        public string UserName { get; set; }



        [DataMember(Name = "access")]

        public string Access { get; set; }

    }



    [DataContract]

    public class ShareAccessList

    {

        [DataMember(Name = "share_name")]

        public string ShareName { get; set; }



        [DataMember(Name = "share_access")]

        public ShareAccess[] ShareAccesses { get; set; }



        /// <summary>
        /// Same first-entry rule as Share.ShareAccess: an empty array yields null, while a null
        /// array is caught as ArgumentNullException and yields an empty ShareAccess.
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

    internal class ShareAccessRoot

    {

        [DataMember(Name = "share_access_list")]

        public ShareAccessList ShareAccess { get; set; }

    }





}
