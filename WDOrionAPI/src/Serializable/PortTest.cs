namespace WDOrionAPI.Serializable
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Port test class
    /// </summary>
    [DataContract( Name = "port_test", Namespace = "" )]
    public class PortTest
    {
        /// <summary>
        /// Device Id
        /// </summary>
        [DataMember( Name = "deviceid", Order = 1 )]
        public string DeviceId { get; set; }
    }
}
