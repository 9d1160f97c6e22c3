/*
 * Lists one local folder's entries lazily through DirectoryInfo.EnumerateFileSystemInfos and hands
 * each to the inherited MatchFilter with its name, whether it is a folder, and its size. Entries
 * that pass become Item, built through the folder's own File and Folder methods so they share its
 * session and path form. Reset starts a fresh enumeration, and Dispose releases it.
 */
using System.Collections.Generic;
using System.IO;

using WDTransport.Functions;

namespace WDTransportLocal.Functions
{
    /// <summary>
    /// The entries of one local folder, in the order the disk gives them.
    /// </summary>
    public class LocalItems : BaseItems
    {
        private IEnumerator<FileSystemInfo> _entries;

        public LocalItems(LocalFolder folder, FilterBy filterBy = FilterBy.FilesAndDirectories, string searchPattern = "*")
        {
            Init(folder, filterBy, searchPattern);
            // Opening the enumeration here means MoveNext works straight after construction, with
            // no separate Reset call.
            Reset();
        }

        public override bool MoveNext()
        {
            while (_entries.MoveNext())
            {
                var file = _entries.Current as FileInfo;
                // A folder passes size 0 to the filter.
                ulong size = file == null ? 0 : (ulong)file.Length;
                if (MatchFilter(_entries.Current.Name, file == null, size))
                {
                    // The size is checked by the filter but not kept on the item, which reads its
                    // length from disk again.
                    Item = file == null ? CreateFolderItem(_entries.Current.Name) : CreateFileItem(file.Name, size);
                    return true;
                }
            }
            // Past the last entry, Item is set to null.
            Item = null;
            return false;
        }

        /// <summary>
        /// Reads the folder anew.
        /// </summary>
        public override void Reset()
        {
            _entries = new DirectoryInfo(((LocalFolder)Folder).DiskPath).EnumerateFileSystemInfos().GetEnumerator();
        }

        protected override IItem CreateFolderItem(string name)
        {
            return Folder.Folder(name);
        }

        protected override IItem CreateFileItem(string name, ulong size)
        {
            return Folder.File(name);
        }

        protected override void Dispose(bool isDisposing)
        {
            _entries.Dispose();
        }
    }
}
