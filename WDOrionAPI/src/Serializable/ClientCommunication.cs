/*
 * Data contract for a client_communication element that holds two periods and a nested Relay, with
 * default values set in code.
 */
namespace WDOrionAPI.Serializable
{
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    [DataContract( Name = "client_communication", Namespace = "" )]
    public class ClientCommunication
    {
        /// <summary>
        /// Update period
        /// </summary>
        [DataMember( Name = "update_period", Order = 1 )]
        public ulong UpdatePeriod { get; set; }

        /// <summary>
        /// Measurement period
        /// </summary>
        [DataMember( Name = "measurement_period", Order = 2 )]
        public ulong MeasurementPeriod { get; set; }

        /// <summary>
        /// Relay
        /// </summary>
        [DataMember( Name = "relay", Order = 3 )]
        public Relay Relay { get; set; }

        /// <summary>
        /// Generic constructor
        /// </summary>
        public ClientCommunication()
        {
            // These defaults apply only to objects built with new; DataContractSerializer does not
            // run this constructor when reading, so missing elements leave 0 and a null Relay.
            this.UpdatePeriod = 600;
            this.MeasurementPeriod = 60;
            this.Relay = new Relay();
        }
    }
}
