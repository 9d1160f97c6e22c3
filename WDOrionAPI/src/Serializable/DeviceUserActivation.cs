/*
 * Describes the activation record returned for a device user: device id, user id, auth value,
 * subdomain and status, all carried as strings. The record arrives nested under a
 * "device_user_activation" member, and DeviceUserActivationRoot is the outer type that reads it.
 */
using System;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// This class contains activation information retrieved from the device for a given device user.
    /// </summary>
    ///
    [Serializable]
    [DataContract(Name = "device_user_activation")]
    public class DeviceUserActivation
    {
        #region Serializable Information

        [DataMember(Name = "device_id")]
        public string DeviceId { get; set; }
        [DataMember(Name = "device_user_id")]
        public string DeviceUserId { get; set; }
        [DataMember(Name = "device_user_auth")]
        public string DeviceUserAuth { get; set; }
        [DataMember(Name = "device_subdomain")]
        public string DeviceSubdomain { get; set; }
        [DataMember(Name = "status")]
        public string Status { get; set; }

        #endregion
    }

    /// <summary>
    /// Outer object whose single member holds the activation, so deserializing this type reaches
    /// the nested record.
    /// </summary>
    [Serializable]
    [DataContract]
    internal class DeviceUserActivationRoot
    {
        [DataMember(Name = "device_user_activation")]
        public DeviceUserActivation DeviceUserActivation { get; set; }
    }
}
