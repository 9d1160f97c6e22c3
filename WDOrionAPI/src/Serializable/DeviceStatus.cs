using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// Device class
    /// </summary>
    [DataContract( Name = "device", Namespace = "" )]
    public class DeviceStatus
    {
        /// <summary>
        /// Status
        /// </summary>
        [DataMember( Name = "status", Order = 1 )]
        public string Status { get; set; }
    }
}
