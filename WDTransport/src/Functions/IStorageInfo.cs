/*
 * Declares read-only total and free capacity plus machine and folder names.
 */
namespace WDTransport.Functions
{
    public interface IStorageInfo
    {
        ulong TotalCapacity { get; }

        ulong FreeCapacity { get; }

        string MachineName { get; }

        string FolderName { get; }
    }
}
