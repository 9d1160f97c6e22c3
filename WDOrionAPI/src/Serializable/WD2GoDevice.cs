/*
 * Describes one remote-access device: its name, serial number, public and local DNS names,
 * domains, local IP, connection and type, plus separate public and local HTTP and HTTPS ports.
 * WD2GoDeviceRoot wraps it under a device member. Both types also carry [Serializable], marking
 * them for runtime serialization as well as data contracts.
 */
using System;



using System.Runtime.Serialization;





namespace WDOrionAPI.Serializable

{
    [Serializable]

    [DataContract(Name = "device")]

    public class WD2GoDevice

    {

        [DataMember(Name = "name")]

        public string FriendlyName { get; set; }



        [DataMember(Name = "serial_no")]

        public string SerialNumber { get; set; }



        [DataMember(Name = "dns_name")]

        public string DnsName { get; set; }



        [DataMember(Name = "local_dns_name")]

        public string LocalDnsName { get; set; }



        [DataMember(Name = "user_sub_domain")]

        public string UserSubDomain { get; set; }



        [DataMember(Name = "server_domain")]

        public string ServerDomain { get; set; }



        /// <summary>
        /// Ports are plain Int32, so a port missing from the payload reads as 0 rather than null.
        /// </summary>
        [DataMember(Name = "http_port")]

        public Int32 HttpPort { get; set; }



        [DataMember(Name = "https_port")]

        public Int32 HttpsPort { get; set; }



        /// <summary>
        /// LocalIp is kept as text, not parsed into an address.
        /// </summary>
        [DataMember(Name = "local_ip")]

        public string LocalIp { get; set; }



        [DataMember(Name = "connection")]

        public string Connection { get; set; }



        [DataMember(Name = "type")]

        public string Type { get; set; }



        [DataMember(Name = "type_name")]

        public string TypeName { get; set; }



        [DataMember(Name = "local_http_port")]

        public Int32 LocalHttpPort { get; set; }



        [DataMember(Name = "local_https_port")]

        public Int32 LocalHttpsPort { get; set; }



    }



    [Serializable]

    [DataContract]

    internal class WD2GoDeviceRoot

    {

        [DataMember(Name = "device")]

        public WD2GoDevice WD2GoDevice { get; set; }

    }

}
