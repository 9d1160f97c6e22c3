using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ObsaVio.DevicePlugin;

namespace ObsaVio.DeviceDiscoveryModel
{
    /// <summary>
    /// Device model for a direct-attached (USB) drive, built from its Win32_DiskDrive object and
    /// the partition maps gathered into systemInfo (a Win32_DiskDriveToDiskPartition and a
    /// Win32_LogicalDiskToPartition element, each holding one element per association with its
    /// Antecedent and Dependent object paths); identity, ordering and hashing rest on
    /// DeviceUniqueID, the drive's USB serial number.
    /// </summary>
    public class DASDeviceModel : IDASDeviceModel2
    {
        #region Public Constructors

        public DASDeviceModel(ManagementObject win32DiskDrive, XElement systemInfo)
        {
            IsLocked = false;

            DeviceName = (string)win32DiskDrive["Model"];
            FriendlyName = (string)win32DiskDrive["Caption"];
            Capacity = Convert.ToUInt64(win32DiskDrive["Size"]);

            // A USB disk's PNPDeviceID is USBSTOR\DISK&VEN_..&PROD_..&REV_..\<serial>&<LUN>. Its USB
            // device is USB\VID_<vendor>&PID_<product>\<serial>, and its virtual CD is the CD-ROM
            // drive on another LUN of the same serial.
            SerialNumber = UsbSerial((string)win32DiskDrive["PNPDeviceID"]);
            DeviceUniqueID = SerialNumber;

            foreach (ManagementObject usbDevice in new ManagementObjectSearcher("select DeviceID from Win32_PnPEntity where DeviceID like 'USB%'").Get())
            {
                Match ids = Regex.Match((string)usbDevice["DeviceID"], @"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})\\", RegexOptions.IgnoreCase);
                if (ids.Success && string.Equals(UsbSerial((string)usbDevice["DeviceID"]), SerialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    VendorID = ids.Groups[1].Value;
                    ProductID = ids.Groups[2].Value;
                }
            }

            VirtualCD = string.Empty;
            foreach (ManagementObject cdrom in new ManagementObjectSearcher("select Drive, PNPDeviceID from Win32_CDROMDrive").Get())
            {
                if (string.Equals(UsbSerial((string)cdrom["PNPDeviceID"]), SerialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    VirtualCD = (string)cdrom["Drive"] + @"\";
                }
            }

            // The disk's partitions, then the logical disks (drive letters, "E:") on them.
            string diskID = (string)win32DiskDrive["DeviceID"];
            string[] partitions = systemInfo.Elements("Win32_DiskDriveToDiskPartition").Elements()
                .Where(map => KeyOf(map.Element("Antecedent")) == diskID)
                .Select(map => KeyOf(map.Element("Dependent"))).ToArray();
            Volumes = systemInfo.Elements("Win32_LogicalDiskToPartition").Elements()
                .Where(map => partitions.Contains(KeyOf(map.Element("Antecedent"))))
                .Select(map => KeyOf(map.Element("Dependent"))).ToArray();
        }

        #endregion Public Constructors

        #region Public Properties

        public string DeviceName { get; private set; }

        public string FriendlyName { get; set; }

        public string SerialNumber { get; private set; }

        public string DeviceUniqueID { get; private set; }

        public string VendorID { get; private set; }

        public string ProductID { get; private set; }

        public bool IsLocked { get; set; }

        public ulong Capacity { get; private set; }

        public string VirtualCD { get; private set; }

        public string[] Volumes { get; private set; }

        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// The last part of a PNP device ID without its LUN: the USB serial number.
        /// </summary>
        private static string UsbSerial(string pnpDeviceID)
        {
            string instance = pnpDeviceID ?? string.Empty;
            return Regex.Replace(instance.Substring(instance.LastIndexOf('\\') + 1), @"&\d+$", string.Empty);
        }

        /// <summary>
        /// The key of a WMI object path: \\.\PHYSICALDRIVE1 from
        /// \\HOST\root\cimv2:Win32_DiskDrive.DeviceID="\\\\.\\PHYSICALDRIVE1".
        /// </summary>
        private static string KeyOf(XElement path)
        {
            string text = (string)path;
            int start = text.IndexOf('"') + 1;
            return text.Substring(start, text.LastIndexOf('"') - start).Replace(@"\\", @"\");
        }

        #endregion Private Methods

        #region IComparable<IDeviceModel>, IEquatable<IDeviceModel> Interface Methods

        public virtual int CompareTo(IDeviceModel b)
        {
            if (b == null)
            {
                return 1;
            }

            return this.DeviceUniqueID.CompareTo(b.DeviceUniqueID);
        }

        public bool Equals(IDeviceModel other)
        {
            if (other == null)
            {
                return false;
            }

            return this.DeviceUniqueID.Equals(other.DeviceUniqueID);
        }

        public override int GetHashCode()
        {
            return this.DeviceUniqueID.GetHashCode();
        }

        #endregion
    }
}
