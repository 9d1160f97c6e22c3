/*
 * Contracts for device users: a WD2GoDeviceUser holds a status, ID, auth code and type, plus a
 * nested WD2GoDevice record. A single user arrives through WD2GoDeviceUserRoot. A list arrives
 * through WD2GoDeviceUserListRoot, whose device_users member holds a WD2GoDeviceUserList with a
 * device_user array. WD2GoDeviceUsers offers the same list as a collection contract.
 */
using System;

using System.Collections.Generic;



using System.Runtime.Serialization;





namespace WDOrionAPI.Serializable

{
    [Serializable]

    [DataContract(Name = "device_user")]

    public class WD2GoDeviceUser

    {



        [DataMember(Name = "status")]

        public string Status { get; set; }



        [DataMember(Name = "device_user_id")]

        public string DeviceUserId { get; set; }



        [DataMember(Name = "device_user_auth_code")]

        public string DeviceUserAuthCode { get; set; }



        [DataMember(Name = "device_user_type")]

        public string DeviceUserType { get; set; }



        /// <summary>
        /// Reuses the WD2GoDevice contract, so its member names and zero-port default apply here
        /// too.
        /// </summary>
        [DataMember(Name = "device")]

        public WD2GoDevice Device { get; set; }



    }



    /// <summary>

    /// Root XML DataContract wrapping a single device user.

    /// </summary>
    [Serializable]

    [DataContract]

    internal class WD2GoDeviceUserRoot

    {

        [DataMember(Name = "device_user")]

        public WD2GoDeviceUser WD2GoDeviceUser{ get; set; }

    }



    [Serializable]

    [DataContract]

    internal class WD2GoDeviceUserList

    {

        /// <summary>
        /// Stays null when no device_user entries are present, so callers must check it before
        /// iterating.
        /// </summary>
        [DataMember(Name = "device_user")]

        public WD2GoDeviceUser[] WD2GoDeviceUsers { get; set; }

    }



    [Serializable]

    [DataContract]

    internal class WD2GoDeviceUserListRoot

    {

        [DataMember(Name = "device_users")]

        public WD2GoDeviceUserList WD2GoDeviceUserList { get; set; }

    }



    /// <summary>

    /// Support class to gather the jagged list into

    /// </summary>

    [KnownType(typeof(WD2GoDeviceUser[]))]
    [CollectionDataContract(Name = "device_users", ItemName = "device_user")]

    internal class WD2GoDeviceUsers : List<WD2GoDeviceUser>

    {

    }

}
