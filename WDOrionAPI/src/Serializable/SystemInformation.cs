using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// Identity and network details the device reports about itself; all fields are text, including
    /// capacity.
    /// </summary>
    [DataContract( Name = "system_information", Namespace = "" )]
    public class SystemInformation
    {
        /// <summary>
        /// Manufacturer
        /// </summary>
        [DataMember( Name = "manufacturer", Order = 1 )]
        public string Manufacturer { get; set; }

        /// <summary>
        /// Manufacturer Url
        /// </summary>
        [DataMember( Name = "manufacturer_url", Order = 2 )]
        public string ManufacturerUrl { get; set; }

        /// <summary>
        /// Model Description
        /// </summary>
        [DataMember( Name = "model_description", Order = 3 )]
        public string ModelDescription { get; set; }

        /// <summary>
        /// Model name
        /// </summary>
        [DataMember( Name = "model_name", Order = 4 )]
        public string ModelName { get; set; }

        /// <summary>
        /// Model Url
        /// </summary>
        [DataMember( Name = "model_url", Order = 5 )]
        public string ModelUrl { get; set; }

        /// <summary>
        /// Model Number
        /// </summary>
        [DataMember( Name = "model_number", Order = 6 )]
        public string ModelNumber { get; set; }

        /// <summary>
        /// Host name
        /// </summary>
        [DataMember( Name = "host_name", Order = 7 )]
        public string HostName { get; set; }

        /// <summary>
        /// Total Capacity
        /// </summary>
        [DataMember( Name = "capacity", Order = 8 )]
        public string Capacity { get; set; }

        /// <summary>
        /// Serial Number
        /// </summary>
        [DataMember( Name = "serial_number", Order = 9 )]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Master Drive Serial Number
        /// </summary>
        [DataMember( Name = "master_drive_serial_number", Order = 10 )]
        public string MasterDriveSerialNumber { get; set; }

        /// <summary>
        /// Mac Address
        /// </summary>
        [DataMember( Name = "mac_address", Order = 11 )]
        public string MacAddress { get; set; }

        /// <summary>
        /// UUID
        /// </summary>
        [DataMember( Name = "uuid", Order = 12 )]
        public string Uuid { get; set; }

        /// <summary>
        /// WD2Go server
        /// </summary>
        [DataMember( Name = "wd2go_server", Order = 13 )]
        public string WD2GoServer { get; set; }

        /// <summary>
        /// DLNA server
        /// </summary>
        [DataMember( Name = "dlna_server", Order = 14 )]
        public string DLNAServer { get; set; }
    }
}
