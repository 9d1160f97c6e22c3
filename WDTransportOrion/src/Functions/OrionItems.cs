/*
 * Lists a folder's children on an Orion device from one fetched directory listing, walking its
 * subfolders first and then its files. Entries whose names pass the pattern and the
 * files/directories filter become OrionFolder and OrionFile items. The constructor calls Init and
 * then Reset, which fetches the listing and stores the two enumerators that MoveNext consumes.
 * Dispose drops both enumerators, so MoveNext then returns false until Reset runs again.
 */
using System;
using System.Collections;
using WDOrionAPI;
using WDOrionAPI.Concrete;
using WDOrionAPI.Serializable;
using WDTransport.Functions;

using WDTransportOrion.Factories;

namespace WDTransportOrion.Functions
{
    class OrionItems : BaseItems
    {
        #region Public constructors
        /// <summary>
        /// Initializes a new instance of the OrionItems class.
        /// </summary>
        /// <param name="folder">Parent folder of items.</param>
        /// <param name="filterBy">Filter items by pattern.</param>
        /// <param name="searchPattern">Matching pattern.</param>
        public OrionItems(IFolder folder, FilterBy filterBy = FilterBy.FilesAndDirectories, string searchPattern = "*")
        : base()
        {
            Init(folder, filterBy, searchPattern);
            // Reset fetches the listing here, so the first MoveNext needs no separate call.
            Reset();
        }

        #endregion

        protected override bool MatchFilter(string name, bool isFolder, ulong bytes)
        {
            // Item is cleared on every check, so a rejected name leaves Item null rather than
            // holding the previous entry.
            Item = null;
            // "." and ".." are always rejected, even when the pattern would match them.
            if (name.Equals(".") || name.Equals(".."))
            {
                return false;
            }

            if (Pattern.IsMatch(name))
            {
                if (isFolder)
                {
                    // The flags are tested per kind: with only FilterBy.Files set, a matching
                    // folder falls through to return false. The bytes argument is not consulted.
                    if ((FilterBy & FilterBy.Directories) == FilterBy.Directories)
                    {
                        return true;
                    }
                }
                else if ((FilterBy & FilterBy.Files) == FilterBy.Files)
                {
                    return true;
                }
            }

            return false;
        }

        public override bool MoveNext()
        {
            if (FolderEnumerator != null)
            {
                // Folders are drained before any file is returned. Once the folder enumerator is
                // exhausted, later calls go straight on to files. Entries that are not
                // DirComponent are skipped silently.
                while (FolderEnumerator.MoveNext())
                {
                    DirComponent directory = FolderEnumerator.Current as DirComponent;
                    if (directory != null)
                    {
                        if (MatchFilter(directory.Name, true, 0))
                        {
                            Item = new OrionFolder(OrionSession, directory);
                            return true;
                        }
                    }
                }
            }

            if (FileEnumerator != null)
            {
                // Entries that are not FileComponent are skipped, as with folders.
                while (FileEnumerator.MoveNext())
                {
                    FileComponent file = FileEnumerator.Current as FileComponent;
                    if (file != null)
                    {
                        if (MatchFilter(file.Name, false, 0))
                        {
                            Item = new OrionFile(OrionSession, file);
                            return true;
                        }
                    }
                }
            }

            // Reached when both enumerators are exhausted or null.
            return false;
        }

        public override void Reset()
        {
            DirListing = Orion.GetDirListing(OrionFolder.FullName);
            // A null listing leaves both enumerators null, so MoveNext yields nothing instead of
            // throwing.
            if (DirListing != null)
            {
                FolderEnumerator = DirListing.Directories.GetEnumerator();
                FileEnumerator = DirListing.Files.GetEnumerator();
            }
            else
            {
                FolderEnumerator = null;
                FileEnumerator = null;
            }
        }

        protected override IItem CreateFolderItem(string name)
        {
            return new OrionFolder(Folder, name);
        }

        protected override IItem CreateFileItem(string name, ulong size)
        {
            return new OrionFile(Folder, name, size);
        }

        protected override void Dispose(bool isDisposing)
        {
            // Clearing the enumerators makes MoveNext return false at once after disposal.
            FileEnumerator = null;
            FolderEnumerator = null;
        }

        #region OrionItems Public API

        protected OrionFolder OrionFolder
        {
            get
            {
                return Folder as OrionFolder;
            }
        }

        protected OrionSession OrionSession
        {
            get
            {
                return OrionFolder.Session as OrionSession;
            }
        }

        protected Orion Orion
        {
            get
            {
                return OrionSession.Orion;
            }
        }

        protected DirListing DirListing
        {
            get;
            set;
        }

        protected IEnumerator FolderEnumerator
        {
            get;
            set;
        }

        protected IEnumerator FileEnumerator
        {
            get;
            set;
        }
        #endregion
    }
}
