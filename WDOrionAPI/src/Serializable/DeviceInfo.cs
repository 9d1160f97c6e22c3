/*
 * Contract for a device element with eleven string members in a fixed order. Flags and port
 * numbers are kept as text, so callers must parse them themselves.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// DeviceStatus uses the same contract name, device, with a single status member.
    /// </summary>
    [DataContract( Name = "device", Namespace = "" )]
    public class DeviceInfo
    {
        [DataMember( Name = "device_id", Order = 1 )]
        public string DeviceID { get; set; }

        [DataMember( Name = "device_type", Order = 2 )]
        public string DeviceType { get; set; }

        [DataMember( Name = "communication_status", Order = 3 )]
        public string CommunicationStatus { get; set; }

        [DataMember( Name = "remote_access", Order = 4 )]
        public string RemoteAccess { get; set; }

        [DataMember( Name = "local_ip", Order = 5 )]
        public string LocalIP { get; set; }

        [DataMember( Name = "default_ports_only", Order = 6 )]
        public string DefaultPortsOnly { get; set; }

        [DataMember( Name = "manual_port_forward", Order = 7 )]
        public string ManualPortForward { get; set; }

        /// <summary>
        /// External ports are text, so an empty element gives an empty string and an absent one
        /// gives null, rather than a parse failure.
        /// </summary>
        [DataMember( Name = "manual_external_http_port", Order = 8 )]
        public string ManualExternalHttpPort { get; set; }

        [DataMember( Name = "manual_external_https_port", Order = 9 )]
        public string ManualExternalHttpsPort { get; set; }

        [DataMember( Name = "internal_port", Order = 10 )]
        public string InternalPort { get; set; }

        [DataMember( Name = "internal_ssl_port", Order = 11 )]
        public string InternalSSLPort { get; set; }

    }
}
