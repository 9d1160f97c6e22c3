/*
 * Maps the update_counts member, wrapped by UpdateCountsRoot, onto per-area counters for alerts,
 * shares, USB, firmware, system state and others.
 */
using System;



using System.Runtime.Serialization;





namespace WDOrionAPI.Serializable

{
    [DataContract]

    public class UpdateCounts

    {

        /// <summary>
        /// Counters are nullable, so a count missing from the payload stays null instead of reading
        /// as zero.
        /// </summary>
        [DataMember(Name = "WDSAFE_update_count")]

        public long? WDSafeCount { get; set; }



        [DataMember(Name = "alert_update_count")]

        public long? AlertCount { get; set; }



        [DataMember(Name = "data_volume_write_update_count")]

        public long? DataVolumeWriteCount { get; set; }



        [DataMember(Name = "firmware_update_update_count")]

        public long? FirmwareUpdateCount { get; set; }



        [DataMember(Name = "share_update_count")]

        public long? ShareCount { get; set; }



        [DataMember(Name = "system_state_update_count")]

        public long? SystemStateCount { get; set; }



        [DataMember(Name = "usb_update_count")]

        public long? UsbCount { get; set; }

    }



    /// <summary>
    /// Outer wrapper; callers read the counts through its UpdateCounts property.
    /// </summary>
    [DataContract]

    internal class UpdateCountsRoot

    {

        [DataMember(Name = "update_counts")]

        public UpdateCounts UpdateCounts { get; set; }

    }

}
