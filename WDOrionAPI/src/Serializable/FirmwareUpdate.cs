/*
 * Contracts for firmware information, update progress and auto-update settings.
 * FirmwareUpdateInformation nests the current package, an availability flag with its package, and
 * an upgrades block that holds one Upgrade. Two classes share the firmware_update_configuration
 * name, so the same element can be read either for its status or for its schedule.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract( Name = "firmware_info", Namespace = "" )]
    public class FirmwareUpdateInformation
    {
        [DataMember( Name = "current_firmware", Order = 1 )]
        public CurrentFirmware CurrentFirmware { get; set; }

        [DataMember( Name = "firmware_update_available", Order = 2 )]
        public FirmwareUpdateAvailable FirmwareUpdateAvailable { get; set; }

        [DataMember( Name = "upgrades", Order = 3 )]
        public Upgrades Upgrades { get; set; }
    }

    [DataContract( Name = "current_firmware", Namespace = "" )]
    public class CurrentFirmware
    {
        [DataMember( Name = "package", Order = 1 )]
        public Package Package { get; set; }
    }

    /// <summary>
    /// Used for both the installed and the available firmware, so the same five fields describe
    /// each.
    /// </summary>
    [DataContract( Name = "package", Namespace = "" )]
    public class Package
    {
        [DataMember( Name = "name", Order = 1 )]
        public string Name { get; set; }

        [DataMember( Name = "version", Order = 2 )]
        public string Version { get; set; }

        [DataMember( Name = "description", Order = 3 )]
        public string Description { get; set; }

        [DataMember( Name = "package_build_time", Order = 4 )]
        public string PackageBuildTime { get; set; }

        [DataMember( Name = "last_upgrade_time", Order = 5 )]
        public string LastUpgradeTime { get; set; }

        
    }

    [DataContract( Name = "firmware_update_available", Namespace = "" )]
    public class FirmwareUpdateAvailable
    {
        [DataMember( Name = "available", Order = 1 )]
        public string Available { get; set; }

        [DataMember( Name = "package", Order = 2 )]
        public Package Package { get; set; }
    }

    /// <summary>
    /// Upgrade is a single member, not a list, so each block holds only one upgrade entry.
    /// </summary>
    [DataContract( Name = "upgrades", Namespace = "" )]
    public class Upgrades
    {
        [DataMember( Name = "available", Order = 1 )]
        public string Available { get; set; }

        [DataMember( Name = "message", Order = 2 )]
        public string Message { get; set; }

        [DataMember( Name = "upgrade", Order = 3 )]
        public Upgrade Upgrade { get; set; }
    }

    [DataContract( Name = "upgrade", Namespace = "" )]
    public class Upgrade
    {
        [DataMember( Name = "version", Order = 1 )]
        public string Version { get; set; }

        [DataMember( Name = "image", Order = 2 )]
        public string Image { get; set; }

        [DataMember( Name = "filesize", Order = 3 )]
        public string FileSize { get; set; }

        [DataMember( Name = "releasenotes", Order = 4 )]
        public string ReleaseNotes { get; set; }

        [DataMember( Name = "message", Order = 5 )]
        public string Message { get; set; }

    }

    /// <summary>
    /// Uses the contract name firmware_update, which is separate from the configuration element;
    /// the status and error fields are all strings.
    /// </summary>
    [DataContract( Name = "firmware_update", Namespace = "" )]
    public class FirmwareUpdateProgress
    {
        [DataMember( Name = "status", Order = 1 )]
        public string Status { get; set; }

        /// <summary>
        /// The percentage stays a string, so callers must convert it before doing any arithmetic.
        /// </summary>
        [DataMember( Name = "completion_percent", Order = 2 )]
        public string CompletionPercent { get; set; }

        [DataMember( Name = "error_code", Order = 3 )]
        public string ErrorCode { get; set; }

        [DataMember( Name = "error_description", Order = 4 )]
        public string ErrorDescription { get; set; }
    }
    

    /// <summary>
    /// Shares its contract name with FirmwareUpdateConfig; this class reads only status.
    /// </summary>
    [DataContract( Name = "firmware_update_configuration", Namespace = "" )]
    public class FirmwareUpdateStatus
    {
        [DataMember( Name = "status", Order = 1 )]
        public string Status { get; set; }
    }

    /// <summary>
    /// Matches the settings that OrionMBL.SetAutoUpdateFirmware sends, where auto_install is enable
    /// or disable. Day and hour are numbers here, so a non-numeric day or hour fails when read into
    /// this type.
    /// </summary>
    [DataContract( Name = "firmware_update_configuration", Namespace = "" )]
    public class FirmwareUpdateConfig
    {
        [DataMember( Name = "auto_install", Order = 1 )]
        public string AutoInstall { get; set; }

        [DataMember( Name = "auto_install_day", Order = 2 )]
        public ulong AutoInstallDay { get; set; }

        [DataMember( Name = "auto_install_hour", Order = 3 )]
        public ulong AutoInstallHour { get; set; }
    }
}
