/*
 * Lists one folder for the base enumerator. Reset fetches the folder's metadata with its contents
 * in one call and keeps an enumerator over them. MoveNext walks those entries, skipping any the
 * filter rejects, and builds a DropboxFolder or DropboxFile for each match. Each item is handed
 * its entry, so its size and times need no further call. Init must come before Reset, because
 * Reset reads Folder.
 */
using System.Collections.Generic;
using System.Linq;

using WDTransport.Functions;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// The entries of one folder as one metadata call lists them; each item keeps its entry's
    /// metadata.
    /// </summary>
    class DropboxItems : BaseItems
    {
        private IEnumerator<DropboxMetadata> _entries;

        public DropboxItems(IFolder folder, FilterBy filterBy = FilterBy.FilesAndDirectories, string searchPattern = "*")
        {
            Init(folder, filterBy, searchPattern);
            Reset();
        }

        public override bool MoveNext()
        {
            while (_entries.MoveNext())
            {
                var entry = _entries.Current;
                // The name is what follows the last '/': "/Photos/a.jpg" gives "a.jpg".
                string name = entry.Path.Substring(entry.Path.LastIndexOf('/') + 1);
                if (MatchFilter(name, entry.IsDir, entry.Bytes))
                {
                    Item = entry.IsDir ? CreateFolderItem(name) : CreateFileItem(name, entry.Bytes);
                    ((DropboxItem)Item).Metadata = entry;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists the folder again; a folder that does not exist has no entries.
        /// </summary>
        public override void Reset()
        {
            // With list true, GetMetadata omits "?list=false", so Contents is filled; it gives
            // null on NotFound.
            var folder = ((DropboxFolder)Folder).DropboxSession.GetMetadata(Folder.FullName, true);
            _entries = (folder == null || folder.Contents == null ? Enumerable.Empty<DropboxMetadata>() : folder.Contents).GetEnumerator();
        }

        protected override IItem CreateFolderItem(string name)
        {
            return new DropboxFolder(Folder, name);
        }

        protected override IItem CreateFileItem(string name, ulong size)
        {
            return new DropboxFile(Folder, name);
        }

        protected override void Dispose(bool isDisposing)
        {
        }
    }
}
