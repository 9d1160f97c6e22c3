/*
 * Contract for a version element whose only member is the firmware string.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract( Name = "version", Namespace = "" )]
    public class FWVersion
    {
        [DataMember( Name = "firmware", Order = 1 )]
        public string Firmware { get; set; }
    }
}
