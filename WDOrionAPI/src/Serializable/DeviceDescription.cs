/*
 * Contract for device_description, whose two element names match the form fields that
 * OrionMBL.RenameHostname sends.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "device_description", Namespace = "")]
    public class DeviceDescription
    {
        [DataMember(Name = "machine_name", Order = 1)]
        public string MachineName { get; set; }

        [DataMember(Name = "machine_desc", Order = 2)]
        public string MachineDescription { get; set; }
    }
}
