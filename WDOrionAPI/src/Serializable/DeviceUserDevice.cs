/*
 * Describes one device as seen by a user: name, serial number, remote and local DNS names,
 * domains, address, ports, connection and type. The device arrives nested under a
 * "device_userDevice" member, which DeviceUserDeviceRoot reads.
 */
using System;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
	/// <summary>
	/// This class contains device information retrieved from the device for a given user.
	/// </summary>
	///
	[Serializable]
	[DataContract(Name = "device_userDevice")]
	public class DeviceUserDevice
	{
        #region Serializable Information

        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "serial_no")]
        public string SerialNo { get; set; }
        [DataMember(Name = "dns_id")]
        public string DnsID { get; set; }
        [DataMember(Name = "dns_name")]
        public string DnsName { get; set; }
        [DataMember(Name = "local_dns_name")]
        public string LocalDnsName { get; set; }
        [DataMember(Name = "user_sub_domain")]
        public string UserSubDomain { get; set; }
        [DataMember(Name = "server_domain")]
        public string ServerDomain { get; set; }
        /// <summary>
        /// Ports and Connection are unsigned integers while every other member is a string, so the
        /// numbers sent for these must fit a uint.
        /// </summary>
        [DataMember(Name = "http_port")]
        public uint HttpPort { get; set; }
        [DataMember(Name = "https_port")]
        public uint HttpsPort { get; set; }
        [DataMember(Name = "local_ip")]
        public string LocalIp { get; set; }
        [DataMember(Name = "connection")]
        public uint Connection { get; set; }
        [DataMember(Name = "type")]
        public string Type { get; set; }
        [DataMember(Name = "type_name")]
        public string TypeName { get; set; }
        /// <summary>
        /// The local ports are kept apart from the remote HttpPort and HttpsPort.
        /// </summary>
        [DataMember(Name = "local_http_port")]
        public uint LocalHttpPort { get; set; }
        [DataMember(Name = "local_https_port")]
        public uint LocalHttpsPort { get; set; }

        #endregion
    }

    [Serializable]
    [DataContract]
    internal class DeviceUserDeviceRoot
    {
        /// <summary>
        /// The outer object's only member, holding the device record.
        /// </summary>
        [DataMember(Name = "device_userDevice")]
        public DeviceUserDevice DeviceUserDevice { get; set; }
    }
}
