/*
 * Holds capacity and folder details for a Dropbox store; setters are internal, and MachineName is
 * fixed.
 */
using WDTransport.Functions;

namespace WDTransportDropbox.Functions
{
    public class DropboxStorageInfo : IStorageInfo
    {
        public ulong TotalCapacity { get; internal set; }

        public ulong FreeCapacity { get; internal set; }

        public string MachineName { get { return "Dropbox"; } }

        public string FolderName { get; internal set; }
    }
}
