/*
 * Records which libraries, folders and files a backup source includes or excludes, in one list
 * kept sorted for BinarySearch, and answers whether a path is backed up. Set merges one user
 * choice into that list. A library is added or removed by its flag, while a file or folder is
 * stored only when its flag differs from the covering stored folder, and a new folder also drops
 * every entry beneath it. IsIncluded resolves a path from an exact file entry, then the covering
 * folder, then included library paths, and IsIncludedForUI turns that into a three-state answer.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using WDLog;

namespace ObsaVio.Backup
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(BackupItem))]
    [KnownType(typeof(BackupLibrary))]
    [KnownType(typeof(BackupFolder))]
    [KnownType(typeof(BackupFile))]
    public class BackupSource : IBackupSource, IComparable<IBackupSource>
    {
        #region Constructors
        public BackupSource()
        {
            // A new GUID with dashes and underscores stripped, giving 32 hex characters, and
            // CompareTo orders sources by this ID.
            this.ID = Regex.Replace(Guid.NewGuid().ToString(), @"\W|_", "");
            this.Items = new List<IBackupItem>();
        }
        #endregion

        #region IBackupSource Members
        
        [DataMember(Name = "sourceID")]
        public string ID 
        {
            get;
            set;
        }

        public Regex TransportRootExpression
        {
            get;
            set;
        }

        /// <summary>
        /// Private surrogate that stores the Regex as its pattern text. On read, an empty or
        /// missing pattern gives null, and any other pattern is rebuilt with RegexOptions.Compiled
        /// only.
        /// </summary>
        [DataMember(Name="transportRootExpression")]
        private string RootExpression
        {
            get
            {
                return TransportRootExpression == null ? null : TransportRootExpression.ToString();
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    TransportRootExpression = null;
                else
                    TransportRootExpression = new Regex(value, RegexOptions.Compiled);
            }
        }

        [DataMember(Name="isEnabled")]
        public bool IsEnabled { get; set; }
        
        public void Set(IBackupItem item)
        {
            // Libraries are tested first and files before folders, because an item can be both an
            // IBackupFile and an IBackupFolder, as the filters below show, so a folder test first
            // would catch files.
            if (item is IBackupLibrary)
            {
                if (!item.Included)
                {
                    // Excluded libraries are never kept: an excluded choice only removes a stored
                    // entry, and does nothing if there is none.
                    int idx = Items.BinarySearch(item);
                    if (idx >= 0)
                    {
                        Items.RemoveAt(idx);
                        return;
                    }
                }
                else
                {
                    int idx = Items.BinarySearch(item);
                    // When the item is absent, BinarySearch returns the complement of the
                    // insertion point, so ~idx inserts it in sorted order. A library already
                    // stored is left as it is.
                    if (idx < 0)
                    {
                        Items.Insert(~idx, item);
                        return;
                    }
                }
            }
            else if (item is IBackupFile)
            {                
                // The covering folder is the last stored non-file folder whose path is a text
                // prefix of the file's Path. For example, a stored C:\Data covers a file whose
                // Path is C:\Data\Docs.
                IBackupFolder parent = Items
                    .OfType<IBackupFolder>()
                    .LastOrDefault(x => !(x is IBackupFile) && ((IBackupFile)item).Path.StartsWith(x.Path, StringComparison.InvariantCultureIgnoreCase));

                int idx = Items.BinarySearch(item);

                // The file is stored, added or replacing its entry, when no folder covers it or
                // its flag differs from that folder's, such as an excluded file inside an included
                // folder.
                if (parent == null || parent.Included != item.Included)
                {
                    if (idx < 0)
                        Items.Insert(~idx, item);
                    else
                        Items[idx] = item;
                    return;
                }
                else if (parent != null && parent.Included == item.Included && idx >= 0)
                {
                    // Its choice matches the covering folder, so an explicit entry would add
                    // nothing and is removed.
                    Items.RemoveAt(idx);
                    return;
                }
            }
            else if (item is IBackupFolder)
            {                
                IBackupFolder parent = Items
                    .OfType<IBackupFolder>()
                    .LastOrDefault(x => !(x is IBackupFile) && ((IBackupFolder)item).Path.StartsWith(x.Path, StringComparison.InvariantCultureIgnoreCase));

                // A stored entry for this same folder is not its own parent. Clearing the match
                // means the new choice is always stored in that case.
                if (parent is IBackupFolder && parent.Path.Equals(((IBackupFolder)item).Path, StringComparison.InvariantCultureIgnoreCase))
                    parent = null;

                // Stored, replacing any entry for the same path, only when no covering folder was
                // found or its flag differs. Otherwise the ancestor already implies this choice.
                if (parent == null || parent.Included != item.Included)
                {
                    int idx = Items.BinarySearch(item);
                    if (idx < 0)
                        Items.Insert(~idx, item);
                    else
                        Items[idx] = item;
                }

                // This collects every stored folder below the new folder's path, and every
                // file under it, but not the folder itself. Those entries are discarded
                // because the new folder's state now governs them, stored or not.
                IEnumerable<IBackupFolder> descendants = Items.OfType<IBackupFolder>()
                    .Where(x => x is IBackupFile
                      ? x.Path.StartsWith(((IBackupFolder)item).Path, StringComparison.InvariantCultureIgnoreCase)
                      : x.Path.StartsWith(((IBackupFolder)item).Path, StringComparison.InvariantCultureIgnoreCase)
                      && !x.Path.Equals(((IBackupFolder)item).Path, StringComparison.InvariantCultureIgnoreCase));

                // The query is lazy: new List consumes it before Items is reassigned. Except keeps
                // the survivors in their sorted order and also drops repeated items.
                IEnumerable<IBackupItem> remaining = Items.Except(descendants);
                Items = new List<IBackupItem>(remaining);
            }
        }

        /// <summary>
        /// ToArray returns a copy, so callers cannot change the internal list through this
        /// property.
        /// </summary>
        public IEnumerable<IBackupItem> BackupItems { get { return Items.ToArray(); } }

        public IEnumerable<string> IncludedPaths
        {
            get
            {
                IEnumerable<string> libraryPaths = Items.OfType<IBackupLibrary>()
                    .Where(x => x.Included)
                    .SelectMany(x => x.TryGetIncludedPaths);

                IEnumerable<string> folderPaths = Items.OfType<IBackupFolder>()
                    .Where(x => x.Included)
                    .Select(x => x.Path);

                // Union drops duplicate paths using case-sensitive string equality and lists
                // folder paths before library paths.
                return folderPaths.Union(libraryPaths);
            }
        }

        public bool IsIncluded(string path, string file = null)
        {
            // An exact entry for this file in this folder path wins over any folder or library
            // rule.
            if (file != null)
            {
                IBackupFile bkFile = Items.OfType<IBackupFile>()
                    .FirstOrDefault(x => file.Equals(x.Name, StringComparison.InvariantCultureIgnoreCase)
                        && x.Path.Equals(path, StringComparison.InvariantCultureIgnoreCase));

                if (bkFile != null)
                    return bkFile.Included;
            }


            IEnumerable<IBackupFolder> folders = Items.OfType<IBackupFolder>().Where(x => !(x is IBackupFile));

            // The last stored folder whose path prefixes the given path decides. With C:\A
            // included and C:\A\B excluded, C:\A\B\C resolves to excluded when C:\A\B sorts after
            // C:\A.
            IBackupItem parent =
                folders.LastOrDefault(x => !(x is IBackupFile) && path.StartsWith(x.Path, StringComparison.InvariantCultureIgnoreCase));

            bool result = false;

            if (parent != null)
                result = parent.Included;

            // A false from folders, or no covering folder, is overridden by any included library
            // path that prefixes the path, so a library can include a path that a folder excludes.
            if (!result)
            {
                IEnumerable<IBackupLibrary> libs = Items.OfType<IBackupLibrary>().Where(x => x.Included);
                IEnumerable<string> libraryPaths = libs.SelectMany(x => x.IncludedPaths);
                result = libraryPaths.FirstOrDefault(x => path.StartsWith(x, StringComparison.InvariantCultureIgnoreCase)) != null;
            }

            return result;
        }
        
        
        /// <summary>
        /// Returns true when the path is included and nothing beneath it is excluded, and false
        /// when it is excluded and nothing beneath it is included. Mixed folders give null, and a
        /// file never gives null.
        /// </summary>
        public bool? IsIncludedForUI(string path, string file = null)
        {
            bool included = IsIncluded(path, file);
            if (included)
            {
                if (file == null)
                {
                    // if we know there is an excluded sub folder return null
                    if (Items.OfType<IBackupFolder>().Where(x => !x.Included)
                        .FirstOrDefault(x => x.Path.StartsWith(path, StringComparison.InvariantCultureIgnoreCase)) != null)
                        return null;
                }
                return true;
            }
            else
            {
                if (file == null)
                {
                    // if we know there is an included sub folder return null
                    if (IncludedPaths.FirstOrDefault(x => x.StartsWith(path, StringComparison.InvariantCultureIgnoreCase)) != null)
                        return null;
                }
                return false;
            }
        }

        /// <summary>
        /// Only ever true or false despite the nullable type: true when an included library has
        /// this name, ignoring case.
        /// </summary>
        public bool? IsLibraryIncludedForUI(string library)
        {
            return Items.OfType<IBackupLibrary>()
                .Where(x => x.Included)
                .FirstOrDefault(x => x.Name.Equals(library, StringComparison.InvariantCultureIgnoreCase)) != null;
        }

        /// <summary>
        /// Orders by ID using culture-sensitive string comparison, and any source sorts after null.
        /// </summary>
        public int CompareTo(IBackupSource other)
        {
            if (other == null)
                return 1;

            return this.ID.CompareTo(other.ID);
        }

        public void ClearSelection()
        {
            this.Items.Clear();
        }
        #endregion

        #region serialization
        /// <summary>
        /// Serialized as "sources". It must stay sorted by the items' own comparison, because Set
        /// finds entries with BinarySearch.
        /// </summary>
        [DataMember(Name="sources")]
        List<IBackupItem> Items;
        #endregion
    }
}
