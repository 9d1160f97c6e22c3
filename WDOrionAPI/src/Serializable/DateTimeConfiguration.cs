/*
 * Data contracts for the date_time_configuration element and the time_zones list, which OrionMBL
 * reads and writes; every value is kept as a string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "date_time_configuration", Namespace = "")]
    public class DateTimeConfiguration
    {
        [DataMember(Name = "datetime", Order = 1)]
        public string DateTime { get; set; }

        /// <summary>
        /// On the wire this holds the device's on or off word, but OrionMBL rewrites it to
        /// RESULT_STATUS_TRUE or "false" after reading and maps it back before sending.
        /// </summary>
        [DataMember(Name = "ntpservice", Order = 2)]
        public string NtpService { get; set; }

        [DataMember(Name = "ntpsrv0", Order = 3)]
        public string NtpServer0 { get; set; }

        [DataMember(Name = "ntpsrv1", Order = 4)]
        public string NtpServer1 { get; set; }

        [DataMember(Name = "ntpsrv_user", Order = 5)]
        public string NtpServerUser { get; set; }

        [DataMember(Name = "time_zone_name", Order = 6)]
        public string TimeZoneName { get; set; }
    }

    /// <summary>
    /// Reads as a time_zones element with one time_zone child per entry, each child carrying name
    /// and then description.
    /// </summary>
    [KnownType(typeof(TimeZone[]))]
    [CollectionDataContract(Name = "time_zones", Namespace = "", ItemName = "time_zone")]
    public class TimeZones : List<TimeZone>
    {
        public TimeZones()
            : base()
        {
        }
    }

    [DataContract(Name = "time_zone", Namespace = "")]
    public class TimeZone
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "description", Order = 2)]
        public string Description { get; set; }
    }
}
