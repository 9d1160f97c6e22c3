/*
 * XML data contracts for storage status replies: RAID configuration progress, drive status with
 * busy locations and per-drive details, user RAID state, and links and shares status. Most values,
 * including progress, sizes and flags, are strings that are not parsed here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "raid_configuration", Namespace = "")]
    public class RaidConfiguration
    {
        [DataMember(Name = "stage", Order = 1)]
        public string Stage { get; set; }
        [DataMember(Name = "status", Order = 2)]
        public string Status { get; set; }
        [DataMember(Name = "status_desc", Order = 3)]
        public string StatusDescription { get; set; }
        /// <summary>
        /// Progress and elapsed time are kept as text, so numeric use needs parsing by the caller.
        /// </summary>
        [DataMember(Name = "progress", Order = 4)]
        public string Progress { get; set; }
        [DataMember(Name = "elapsed_time", Order = 5)]
        public string ElapsedTime { get; set; }
    }

    [DataContract(Name = "raid_drives_status", Namespace = "")]
    public class RaidDrivesStatus
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
        [DataMember(Name = "status_desc", Order = 2)]
        public string StatusDescription { get; set; }
        [DataMember(Name = "busy_drive_location", Order = 3)]
        public BusyDriveLocation BusyDriveLocation { get; set; }
        /// <summary>
        /// This shares Order 1 with Status, and members with the same Order are sorted
        /// alphabetically by name, so partition_uuid is expected before status.
        /// </summary>
        [DataMember(Name = "partition_uuid", Order = 1)]
        public string PartitionUuid { get; set; }
        [DataMember(Name = "drives", Order = 4)]
        public Drives Drives { get; set; }
    }

    /// <summary>
    /// Each location element under busy_drive_location becomes one string in the list.
    /// </summary>
    [CollectionDataContract(Name = "busy_drive_location", Namespace = "", ItemName = "location")]
    [KnownType(typeof(String[]))]
    public class BusyDriveLocation : List<string>
    {
    }

    [DataContract(Name = "drive", Namespace = "")]
    public class Drive
    {
        [DataMember(Name = "location", Order = 1)]
        public string Location { get; set; }
        [DataMember(Name = "model", Order = 2)]
        public string Model { get; set; }
        [DataMember(Name = "serial_number", Order = 3)]
        public string SerialNumber { get; set; }
        /// <summary>
        /// Drive size, SMART status, RAID mode and the removable flag are all plain strings.
        /// </summary>
        [DataMember(Name = "drive_size", Order = 4)]
        public string DriveSize { get; set; }
        [DataMember(Name = "valid_drive_list", Order = 5)]
        public string ValidDriveList { get; set; }
        [DataMember(Name = "smart_status", Order = 6)]
        public string SmartStatus { get; set; }
        [DataMember(Name = "raid_mode", Order = 7)]
        public string RaidMode { get; set; }
        [DataMember(Name = "removable", Order = 8)]
        public string Removable { get; set; }
    }

    /// <summary>
    /// Each drive element under drives becomes one Drive item.
    /// </summary>
    [CollectionDataContract(Name = "drives", Namespace = "", ItemName = "drive")]
    [KnownType(typeof(Drive[]))]
    public class Drives : List<Drive>              // drives is the collection
    {
    }

    [DataContract(Name = "user_raid_status", Namespace = "")]
    public class UserRaidStatus
    {
        /// <summary>
        /// The property names differ from the wire names: Stage holds raid_status and Status holds
        /// raid_rebuilding_progress.
        /// </summary>
        [DataMember(Name = "raid_status", Order = 1)]
        public string Stage { get; set; }
        [DataMember(Name = "raid_rebuilding_progress", Order = 2)]
        public string Status { get; set; }
    }

    [DataContract(Name = "links", Namespace = "")]
    public class LinksStatus
    {
        /// <summary>
        /// Only the status text is read.
        /// </summary>
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
    }

    [DataContract(Name = "shares", Namespace = "")]
    public class SharesStatus
    {
        /// <summary>
        /// Only the status text is read.
        /// </summary>
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
    }  
}
