using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// Limits for relayed traffic, with defaults set in the constructor.
    /// </summary>
    [DataContract( Name = "relay", Namespace = "" )]
    public class Relay
    {
        /// <summary>
        /// Data rate limit
        /// </summary>
        [DataMember( Name = "data_rate_limit", Order = 1 )]
        public ulong DataRateLimit { get; set; }

        /// <summary>
        /// File size limit
        /// </summary>
        [DataMember( Name = "file_size_limit", Order = 2 )]
        public ulong FileSizeLimit { get; set; }

        /// <summary>
        /// Generic constructor
        /// </summary>
        public Relay()
        {
            // Defaults of 5000000 and 250000000, in whatever unit the device uses.
            this.DataRateLimit = 5000000;
            this.FileSizeLimit = 250000000;
        }
    }
}
