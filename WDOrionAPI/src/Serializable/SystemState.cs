/*
 * Contract for system_state with six string members in a fixed order, so readings such as
 * temperature and free space come back as text for callers to parse.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// Order values 1 to 6 set the expected element order; DataContractSerializer skips an element
    /// that is out of order, and its member stays null.
    /// </summary>
    [DataContract( Name = "system_state", Namespace = "" )]
    public class SystemState
    {
        /// <summary>
        /// Status
        /// </summary>
        [DataMember( Name = "status", Order = 1 )]
        public string Status { get; set; }

        /// <summary>
        /// Temperature
        /// </summary>
        [DataMember( Name = "temperature", Order = 2 )]
        public string Temperature { get; set; }

        /// <summary>
        /// Smart
        /// </summary>
        [DataMember( Name = "smart", Order = 3 )]
        public string Smart { get; set; }

        /// <summary>
        /// Volume
        /// </summary>
        [DataMember( Name = "volume", Order = 4 )]
        public string Volume { get; set; }

        /// <summary>
        /// Free space
        /// </summary>
        [DataMember( Name = "free_space", Order = 5 )]
        public string FreeSpace { get; set; }

        /// <summary>
        /// Reported Status
        /// </summary>
        [DataMember( Name = "reported_status", Order = 6 )]
        public string ReportedStatus { get; set; }
    }
}
