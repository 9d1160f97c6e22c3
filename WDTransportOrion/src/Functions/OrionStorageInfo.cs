using WDOrionAPI.Serializable;
using WDTransport.Functions;

namespace WDTransportOrion.Functions
{
    /// <summary>
    /// The device's capacity as its storage usage gives it: free is what its files do not use.
    /// </summary>
    public class OrionStorageInfo : IStorageInfo
    {
        public OrionStorageInfo(StorageUsage usage, string machineName, string folderName)
        {
            TotalCapacity = usage.Size;
            FreeCapacity = usage.Size - usage.Usage;
            MachineName = machineName;
            FolderName = folderName;
        }

        public ulong TotalCapacity { get; private set; }

        public ulong FreeCapacity { get; private set; }

        public string MachineName { get; private set; }

        public string FolderName { get; private set; }
    }
}
