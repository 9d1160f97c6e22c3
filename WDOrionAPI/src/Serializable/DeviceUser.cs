/*
 * Contract for device_user, plus an internal wrapper whose device_user member holds it. Neither
 * sets Namespace or Order, so the default namespace and alphabetical member order apply.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace WDOrionAPI.Serializable
{
    [Serializable]
    [DataContract(Name="device_user")]
    public class DeviceUser
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "device_user_id")]
        public string DeviceUserId { get; set; }

        [DataMember(Name = "device")]
        public DeviceUserDevice Device { get; set; }
    }

    [Serializable]
    [DataContract]
    internal class DeviceUserRoot
    {
        [DataMember(Name = "device_user")]
        public DeviceUser DeviceUser { get; set; }
    }
}
