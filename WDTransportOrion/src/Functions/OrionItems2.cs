/*
 * Lists the contents of an Orion folder from a metadata listing fetched in pages through
 * Orion.GetInfo. The file and directory entries are cached in memory and handed out as IItem
 * sequences. OrionItems2 runs the fetch when Items finds no LastDbUpdateTime in the context. It
 * uses Cursor as the start time, and a hash of the previous listing to spot an unchanged result
 * and move past it. It also adds synthetic directory entries for file parents the listing lacks.
 * MetaComparer orders and matches entries by FullPath, and MetaDataItems filters the chosen
 * entries by name pattern and kind, wrapping each one as an OrionFile or OrionFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WDTransport.Extensions;
using WDTransport.Functions;
using WDOrionAPI;
using WDHttpHelper;
using System.Runtime.Serialization.Json;
using System.Net;
using WDOrionAPI.Serializable;

namespace WDTransportOrion.Functions
{
	/// <summary>
	/// Orders and matches metadata entries by FullPath. A null entry sorts before any non-null one,
	/// and two nulls compare equal. Equals and GetHashCode dereference their arguments, so both
	/// entries must be non-null.
	/// </summary>
	internal class MetaComparer : IComparer<MetaDbInfoItem>, IEqualityComparer<MetaDbInfoItem>
	{
		public int Compare(MetaDbInfoItem x, MetaDbInfoItem y)
		{
			if (x == null)
			{
				if (y == null)
				{
					return 0;
				}
				return -1;
			}
			else
			{
				if (y == null)
                {
                    return 1;
                }
				else
                {
                    // String.CompareTo is culture-sensitive, so the sort order follows the current
                    // culture rather than ordinal character order.
                    return x.FullPath.CompareTo(y.FullPath);
                }
            }
        }

        public bool Equals(MetaDbInfoItem x, MetaDbInfoItem y)
        {
            return x.FullPath.Equals(y.FullPath);
        }

        public int GetHashCode(MetaDbInfoItem x)
        {
            return x.FullPath.GetHashCode();
        }
    }

    /// <summary>
    /// Enumerates a fixed sequence of metadata entries, yielding only those whose name matches
    /// Pattern and whose kind is allowed by FilterBy.
    /// </summary>
    internal class MetaDataItems : BaseItems
    {
        private readonly IEnumerable<MetaDbInfoItem> _items;
        private IEnumerator<MetaDbInfoItem> _enumerator;

        public MetaDataItems(IFolder folder, IEnumerable<MetaDbInfoItem> items, FilterBy filterBy = FilterBy.File | FilterBy.Folder, string searchPattern = "*")
        {
            // _items must be assigned before Reset runs, because Reset takes its enumerator from
            // it.
            _items = items;
            Init(folder, filterBy, searchPattern);
            Reset();
        }

        protected override void Dispose(bool isDisposing)
        {
        }

        /// <summary>
        /// Item is cleared first so a rejected entry leaves no stale item behind. "." and ".."
        /// never match. A folder passes only when FilterBy has Folder and a file only when it has
        /// File; the size is not checked.
        /// </summary>
        protected override bool MatchFilter(string name, bool isFolder, ulong bytes)
        {
            Item = null;
            if (name.Equals(".") || name.Equals(".."))
            {
                return false;
            }
            if (Pattern.IsMatch(name))
            {
                if (isFolder)
                {
                    if ((FilterBy & FilterBy.Folder) == FilterBy.Folder)
                    {
                        return true;
                    }
                }
                else
                {
                    if ((FilterBy & FilterBy.File) == FilterBy.File)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public override bool MoveNext()
        {
            while (_enumerator.MoveNext())
            {
                var item = _enumerator.Current;
                // Any entry that is not a MetaDbInfoFile counts as a folder. The size is passed as
                // zero because the filter ignores it.
                if (MatchFilter(item.Name, !(item is MetaDbInfoFile), 0))
                {
                    Item = item is MetaDbInfoFile
                        ? (IItem) new OrionFile(OrionSession, item as MetaDbInfoFile)
                        : new OrionFolder(OrionSession, item as MetaDbInfoDir);
                    return true;
                }
            }
            return false;
        }

        public override void Reset()
        {
            // Restarting re-enumerates _items. When that is a deferred LINQ query, as Items passes
            // in, the query runs again against the current cached lists.
            _enumerator = _items.GetEnumerator();
        }

        protected override IItem CreateFolderItem(string name)
        {
            return new OrionFolder(Folder, name);
        }

        protected override IItem CreateFileItem(string name, ulong size)
        {
            return new OrionFile(Folder, name, size);
        }

        protected OrionFolder OrionFolder
        {
            get { return Folder as OrionFolder; }
        }

        protected Factories.OrionSession OrionSession
        {
            get { return OrionFolder.Session as Factories.OrionSession; }
        }
    }

	internal class OrionItems2 : IItems2<IItem>
	{
        private readonly IFolder Folder;

        /// <summary>
        /// These hashes of the previous listing are compared on the next fetch to tell whether the
        /// server sent the same entries again.
        /// </summary>
        public string LastFilesHash { get; set; }
        public string LastFoldersHash { get; set; }

        private readonly List<MetaDbInfoItem> _files;
        private readonly List<MetaDbInfoItem> _folders;

        private MetaDbInfoContext Context;

        /// <summary>
        /// Holds a start time as decimal text. An empty or unparsable value means the fetch starts
        /// from 0.
        /// </summary>
        public string Cursor { get; internal set; }
        /// <summary>
        /// True when the last fetch had to restart from time 0 after server error 94.
        /// </summary>
        public bool CursorReset { get; private set; }
        public bool CursorSupported { get; private set; }

        private readonly FilterBy By;
        private readonly string Find;

        protected Orion Orion
        {
            get { return OrionSession.Orion; }
        }

        protected Factories.OrionSession OrionSession
        {
            get { return OrionFolder.Session as Factories.OrionSession; }
        }

        protected OrionFolder OrionFolder
        {
            get { return Folder as OrionFolder; }
        }

        public OrionItems2(IFolder folder, FilterBy by = FilterBy.File | FilterBy.Folder, string find = "*")
        {
            Folder = folder;
            By = by;
            Find = find;
            CursorReset = false;
            CursorSupported = true;
            _files = new List<MetaDbInfoItem>();
            _folders = new List<MetaDbInfoItem>();
            // Each limit is nonzero only when the matching FilterBy flag is set; for example, By =
            // File gives (10000, 0).
            Context = new MetaDbInfoContext((int)FilterBy.File == ((int)By & (int)FilterBy.File) ? 10000 : 0,
                (int)FilterBy.Folder == ((int)By & (int)FilterBy.Folder) ? 1000 : 0);
        }

        /// <summary>
        /// Returns null instead of throwing when serialization fails, and the stream is closed
        /// either way.
        /// </summary>
        private byte[] ObjectToByteArray(Object objectToSerialize)
        {
            byte[] bytes = null;

            MemoryStream ms = new MemoryStream();
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, objectToSerialize);
                bytes = ms.ToArray();
            }
            catch { }
            finally
            {
                ms.Close();
            }

            return bytes;
        }

        /// <summary>
        /// Takes an MD5 of the binary-serialized object and writes it as 32 uppercase hex digits,
        /// two per byte. Any failure, including a null serialization, yields the empty string, so
        /// two failed hashes compare equal.
        /// </summary>
        private string ComputeHash(object obj)
        {
            string hash = string.Empty;
            try
            {
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] bytes = ObjectToByteArray(obj);

                if (bytes != null)
                {
                    byte[] hashValue = md5.ComputeHash(bytes);

                    // Convert the hash bytes to a string (base 16)
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hashValue.Length; i++)
                    {
                        sb.Append(hashValue[i].ToString("X2"));
                    }
                    hash = sb.ToString();
                }
            }
            catch { }
            return hash;
        }

        /// <summary>
        /// Refills _files and _folders page by page until the context reports no more data or the
        /// token is cancelled. startTime hands the requested start time back to the caller.
        /// </summary>
        private void GetMetaDbInfo(CancellationToken cancellationToken, out uint startTime)
        {
            _files.Clear();
            _folders.Clear();
            startTime = 0;

            if (!string.IsNullOrEmpty(Cursor))
            {
                // TryParse leaves startTime at 0 when Cursor is not a valid number.
                uint.TryParse(Cursor, out startTime);
            }

            // Allows one recovery per call. Once set, it stays true for later pages, so any
            // further WebException is rethrown and CursorReset stays true.
            bool retry = false;

            while (Context.MoreMetaDbInfo && !cancellationToken.IsCancellationRequested)
            {
                MetaDbInfo info = new MetaDbInfo();
                try
                {
                    // Context is passed by ref, so GetInfo is the only thing here that can change
                    // MoreMetaDbInfo and end the loop.
                    info = Orion.GetInfo(OrionFolder.FullName, 
                        ref Context, startTime);
                }
                catch (WebException ex)
                {
                    if (retry)
                        throw;
                    // A connect failure, a name resolution failure or a timeout is reported as a
                    // missing device instead of as the web error.
                    switch (ex.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.Timeout:
                            throw new DeviceNotFoundException();
                    }
                    // Without an HTTP response the original exception is rethrown.
                    HttpWebResponse httpWebResponse = ex.Response as HttpWebResponse;
                    if (httpWebResponse != null)
                    {
                        MetaDbInfoRoot root = null;

                        // An unreadable error body from a host named by DNS with a 404 is treated
                        // as a lost device. Any other parse failure falls through with root left
                        // null and the original exception is rethrown. HttpHelper has read the body
                        // from the reply and kept it with the exception.
                        try
                        {
                            var response = ex.Data[HttpHelper.RESPONSE_BODY] as string;
                            if (!string.IsNullOrEmpty(response))
                            {
                                byte[] data = System.Text.Encoding.UTF8.GetBytes(response);

                                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
                                {
                                    var ser = new DataContractJsonSerializer(
                                        typeof (MetaDbInfoRoot));
                                    root = ser.ReadObject(ms) as MetaDbInfoRoot;
                                }
                            }
                        }
                        catch
                        {
                            if (httpWebResponse.StatusCode == HttpStatusCode.NotFound && 
                                Orion.URLToUseV2 != null
                                && Orion.URLToUseV2.HostNameType == UriHostNameType.Dns)
                            {
                                throw new DeviceNotFoundException();
                            }
                        }
                        
                        if (root != null && root.Info != null)
                        {
                            // Error IDs 75 and 76 mark the folder as gone and raise
                            // ShareDeletedException. ID 94 triggers one refetch, and any other ID
                            // rethrows.
                            switch (root.Info.ErrorID)
                            {
                                case 75:
                                case 76:
                                    OrionFolder.Exists = false;
                                    throw new ShareDeletedException();
                                case 94:
                                    retry = true;
                                    break;
                            }
                        }
                        if (retry)
                        {
                            // The refetch requests the full listing from time 0. An exception from
                            // it leaves the catch block and reaches the caller unhandled.
                            startTime = 0;
                            info = Orion.GetInfo(OrionFolder.FullName, ref Context, startTime);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }

                CursorReset = retry;

                // Pages are only appended to the lists; duplicates are not removed here.
                if (info.Files.Length > 0)
                {
                    _files.AddRange(info.Files);
                }
                if (info.Directories.Length > 0)
                {
                    _folders.AddRange(info.Directories);
                }
            }
        }

        /// <summary>
        /// Builds a synthetic directory entry for the folder holding the given entry by splitting
        /// its ParentPath into a parent and a name. For example, "/share/a/b" gives ParentPath
        /// "/share/a" and Name "b"; the Replace handles backslashes from GetDirectoryName. Both
        /// timestamps are set to the current local time.
        /// </summary>
        private MetaDbInfoItem CreateFolderMetaDbInfoItem(MetaDbInfoItem file)
        {
            var now = new PosixDateTime(DateTime.Now);
            string parentPath =
                Path.GetDirectoryName(file.ParentPath)
                    .Replace('\\', '/')
                    .TrimEnd('/');
            string name = Path.GetFileName(file.ParentPath);
            return new MetaDbInfoDir
            {
                ParentPath = parentPath,
                Name = name,
                IsDeleted = false,
                LastUpdated = (int)(uint)now,
                Modified = (int)(uint)now,
            };
        }

        /// <summary>
        /// Fetches the listing, refetches past an unchanged result, fills in missing folders, sorts
        /// both lists and advances Cursor.
        /// </summary>
        private void GetMetaDbInfo(CancellationToken cancellationToken)
        {
            uint lastUpdatedTime;
            GetMetaDbInfo(cancellationToken, out lastUpdatedTime);
            // Both passes hash the items alone (as arrays), so the same listing hashes the same.
            var currentFilesHash = ComputeHash(_files.ToArray());
            var currentFoldersHash = ComputeHash(_folders.ToArray());
            // An empty listing is never treated as a repeat.
            if (_files.Count > 0 || _folders.Count > 0)
            {
                // Example: with Cursor "500" and hashes equal to the last ones, lastUpdatedTime
                // becomes 501 and Cursor becomes "501". A fresh context then fetches from 501, and
                // the hashes are recomputed.
                if (string.Equals(currentFilesHash, LastFilesHash)
                    && string.Equals(currentFoldersHash, LastFoldersHash))
                {
                    lastUpdatedTime++;
                    Cursor = lastUpdatedTime.ToString();
                    // A new context is required because the old one already ended the previous
                    // paging loop.
                    Context = new MetaDbInfoContext((int) FilterBy.File == ((int) By & (int) FilterBy.File) ? 10000 : 0,
                        (int) FilterBy.Folder == ((int) By & (int) FilterBy.Folder) ? 1000 : 0);
                    GetMetaDbInfo(cancellationToken, out lastUpdatedTime);
                    currentFilesHash = ComputeHash(_files.ToArray());
                    currentFoldersHash = ComputeHash(_folders.ToArray());
                }
            }

            // The hashes are stored even for an empty listing, so the next call compares against
            // this result.
            LastFilesHash = currentFilesHash;
            LastFoldersHash = currentFoldersHash;

            var comparer = new MetaComparer();
            _files.Sort(comparer);

            // Makes one synthetic folder per distinct file ParentPath. Except drops those whose
            // FullPath matches an existing folder, and it also removes duplicates among them.
            var missingFolders = _files.GroupBy(x => x.ParentPath)
                .Select(g => g.First())
                .ToList()
                .Select(x => CreateFolderMetaDbInfoItem(x))
                .Except(_folders, comparer)
                .ToList();

            _folders.AddRange(missingFolders);

            _folders.Sort(comparer);

            // Cursor moves to the server's last update time only when that time is at least the
            // requested start time.
            if (Context.LastDbUpdateTime.HasValue && Context.LastDbUpdateTime >= lastUpdatedTime)
            {
                Cursor = Context.LastDbUpdateTime.Value.ToString();
            }
        }

        /// <summary>
        /// Lists the items under this folder. The listing is fetched only while the context has no
        /// LastDbUpdateTime; otherwise the cached lists are reused.
        /// </summary>
        public IItems<IItem> Items(string folder, CancellationToken cancellationToken)
        {
            if (!Context.LastDbUpdateTime.HasValue)
            {
                GetMetaDbInfo(cancellationToken);
            }
            // localFilter is the target folder path with any trailing '/' removed. It is compared
            // with each file's ParentPath.
            string localFilter = string.IsNullOrEmpty(folder) ? Folder.FullName : Folder.PathHelper.Combine(Folder.FullName, folder, '/');
            localFilter = Folder.PathHelper.GetAbsolutePath(localFilter).TrimEnd('/');
            // For the folder itself, returns every cached folder except the folder's own entry,
            // followed by the files directly inside it. By and Find then filter these by kind and
            // name.
            if (string.IsNullOrEmpty(folder))
            {
                return new MetaDataItems(Folder, _folders
                    .Where(x => !x.FullPath.Equals(Folder.FullName.TrimEnd('/')))
                    .Concat(_files.Where(x => x.ParentPath.Equals(localFilter))), By, Find);
            }
            // For a subfolder name, only the files directly inside that subfolder are returned,
            // with no folders.
            return new MetaDataItems(Folder, 
                _files.Where(x => x.ParentPath.Equals(localFilter)), By, Find);
        }
	}
}
