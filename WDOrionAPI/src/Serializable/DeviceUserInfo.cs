/*
 * Contracts for device_user records and the shapes that wrap them: a single record under a root,
 * an array inside device_users under a root, and a list type whose items are device_user elements.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// Fourteen string members with no Order, so DataContractSerializer expects them sorted
    /// alphabetically by name rather than in the order listed here.
    /// </summary>
    [Serializable]
    [DataContract( Name = "device_user" )]
    public class DeviceUserInfo
    {
        #region public Members

        [DataMember( Name = "device_user_id" )]
        public string DeviceUserId { get; set; }

        [DataMember( Name = "device_user_auth_code" )]
        public string DeviceUserAuthCode { get; set; }

        [DataMember( Name = "username" )]
        public string UserName { get; set; }

        [DataMember( Name = "device_reg_date" )]
        public string DeviceRegDate { get; set; }

        [DataMember( Name = "type" )]
        public string Type { get; set; }

        [DataMember( Name = "name" )]
        public string Name { get; set; }

        [DataMember( Name = "active" )]
        public string Active { get; set; }

        [DataMember( Name = "email" )]
        public string Email { get; set; }

        [DataMember( Name = "dac" )]
        public string DAC { get; set; }

        [DataMember( Name = "dac_expiration" )]
        public string DACExpiration { get; set; }

        [DataMember( Name = "type_name" )]
        public string TypeName { get; set; }

        [DataMember( Name = "application" )]
        public string Application { get; set; }

        [DataMember( Name = "enable_wan_access" )]
        public string EnableWanAccess { get; set; }

        [DataMember( Name = "user_id" )]
        public string UserId { get; set; }
        #endregion
    }

    /// <summary>
    /// Wrapper for a single record found under a device_user member.
    /// </summary>
    [Serializable]
    [DataContract]
    internal class DeviceUserInfoRoot
    {
        [DataMember( Name = "device_user" )]
        public DeviceUserInfo DeviceUserInfo { get; set; }
    }

    /// <summary>
    /// Holds the device_user entries as an array; DeviceUserInfoListRoot places this under
    /// device_users.
    /// </summary>
    [Serializable]
    [DataContract]
    internal class DeviceUserInfoList
    {
        [DataMember( Name = "device_user" )]
        public DeviceUserInfo[] DeviceUserInfo { get; set; }
    }

    [Serializable]
    [DataContract]
    internal class DeviceUserInfoListRoot
    {
        [DataMember( Name = "device_users" )]
        public DeviceUserInfoList DeviceUserInfoList { get; set; }
    }

    /// <summary>
    /// An alternative collection form: a List whose XML is device_users with one device_user item
    /// per entry, usable directly without the wrapper classes.
    /// </summary>
    [KnownType( typeof( DeviceUserInfo[] ) )]
    [CollectionDataContract( Name = "device_users", ItemName = "device_user" )]
    public class DeviceUsers : List<DeviceUserInfo>
    {
        public DeviceUsers()
            : base()
        {
        }
    }
}
