using System;
using System.Runtime.Serialization;

namespace ObsaVio.Backup
{
    public interface IBackupTarget
    {
        string ID { get; }
        IDeviceInfo DeviceInfo { get; }
        string Path { get; }
    }

    public interface IDeviceInfo
    {
        string Name { get; }
        string DeviceUniqueID { get; }
    }

    /// <summary>
    /// The device a target lives on: the name shown to the user and the ID its disk reports.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DeviceInfo : IDeviceInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "deviceUniqueID")]
        public string DeviceUniqueID { get; set; }
    }
}
