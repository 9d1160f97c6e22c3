using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

using WDOrionAPI.Serializable;

using WDTransport.Functions;
using WDTransport.Factories;
using WDOrionAPI.Concrete;
using WDTransportOrion.Factories;

namespace WDTransportOrion.Functions
{
    /// <summary>
    /// Folder on the device; paths always end with a separator so they combine as directories.
    /// </summary>
    class OrionFolder : OrionItem, IFolder2
    {
        private string _transportName;

        #region Public constructors
        /// <summary>
        /// Initializes a new instance of the OrionFolder class,
        /// representing a WDT Transport folder.
        /// </summary>
        /// <param name="ancestorFolder">Parent or Ancestor folder.</param>
        /// <param name="path">Folders consecitve from parent generation.</param>
        public OrionFolder(IFolder ancestorFolder, string path)
        {
            if (ancestorFolder == null)
            {
                throw new NullReferenceException("IFolder parent cannot be null.");
            }

            // The messages say file, but these checks cover the folder path argument.
            if (path == null)
            {
                throw new NullReferenceException("File name cannot be null.");
            }

            if (string.IsNullOrEmpty(path))
            {
                throw new NullReferenceException("File name not specified.");
            }

            Session = ancestorFolder.Session;
            if (!string.IsNullOrEmpty(path))
            {
                // A trailing separator is added so the combined path is treated as a folder and
                // the name below is taken from its last segment.
                if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()) && !path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    path = path + Path.DirectorySeparatorChar;
                }
            }

            TransportPath = PathHelper.Combine(ancestorFolder.TransportPath, path);
            FullName = PathHelper.GetAbsolutePath(TransportPath);
            // Trailing separators are trimmed before taking the name, or GetFileName would return
            // an empty string.
            Name = PathHelper.GetFileName(FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _transportName = Name + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Initializes a new instance of the OrionFolder class,
        /// representing a WDT Transport folder.
        /// </summary>
        /// <param name="session">Orion session.</param>
        /// <param name="path">Folder path including or excluding base path of session.</param>
        public OrionFolder(ISession session, string path)
        {
            if (session == null)
            {
                throw new NullReferenceException("ISession session cannot be null.");
            }

            Session = session;

            // A path given with a session must be rooted, otherwise FileNotFoundException is
            // thrown; an empty path gives the session base folder.
            if (!string.IsNullOrEmpty(path) && !PathHelper.IsRooted(path))
            {
                throw new FileNotFoundException(path);
            }

            if (!string.IsNullOrEmpty(path))
            {
                if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()) && !path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    path = path + Path.DirectorySeparatorChar;
                }
            }

            TransportPath = PathHelper.Combine(session.BasePath, path);
            FullName = PathHelper.GetAbsolutePath(TransportPath);
            Name = PathHelper.GetFileName(FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _transportName = Name + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Initializes a new instance of the OrionFolder class,
        /// representing a WDT Transport folder.
        /// </summary>
        /// <param name="session">Orion session.</param>
        /// <param name="directoryInfo">Directory Meta Data Information.</param>
        public OrionFolder(ISession session, MetaDbInfoDir directoryInfo)
        {
            Session = session;
            FullName = directoryInfo.FullPath;
            // Device paths get a forward slash appended, unlike the other constructors, which
            // append the platform separator.
            if (!string.IsNullOrEmpty(FullName))
            {
                if (!FullName.EndsWith(Path.DirectorySeparatorChar.ToString()) && !FullName.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    FullName = FullName + Path.AltDirectorySeparatorChar;
                }
            }

            TransportPath = PathHelper
                .GetAbstractPath(
                        PathHelper.Combine(
                            OrionSession.Url.ToString(),
                            FullName.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            Path.AltDirectorySeparatorChar));
            Name = PathHelper.GetFileName(FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _transportName = Name + Path.DirectorySeparatorChar;

            // A negative modified time is clamped to 0 before the cast to uint.
            if (directoryInfo.Modified < 0)
            {
                directoryInfo.Modified = 0;
            }
            var time = new PosixDateTime((uint)directoryInfo.Modified);
            _creationTimeUTC = _lastWriteTimeUTC = _lastAccessTimeUTC = time;
            _attributes = ItemAttributes.Normal;
            // Folders always report a size of 0.
            _size = (ulong)0;
            _exists = !directoryInfo.IsDeleted;
        }

        /// <summary>
        /// Initializes a new instance of the OrionFolder class,
        /// representing a WDT Transport folder.
        /// </summary>
        /// <param name="session">Orion session.</param>
        /// <param name="directoryInfo">Directory Meta Data Information.</param>
        public OrionFolder(ISession session, DirComponent directoryInfo)
        {
            Session = session;
            FullName = directoryInfo.FullPath;
            if (!string.IsNullOrEmpty(FullName))
            {
                if (!FullName.EndsWith(Path.DirectorySeparatorChar.ToString()) && !FullName.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    FullName = FullName + Path.AltDirectorySeparatorChar;
                }
            }

            TransportPath = PathHelper
                .GetAbstractPath(
                        PathHelper.Combine(
                            OrionSession.Url.ToString(),
                            FullName.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            Path.AltDirectorySeparatorChar));
            Name = PathHelper.GetFileName(FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _transportName = Name + Path.DirectorySeparatorChar;

            var time = new PosixDateTime(directoryInfo.ModifiedTime);
            _creationTimeUTC = _lastWriteTimeUTC = _lastAccessTimeUTC = time;
            _attributes = ItemAttributes.Normal;
            _size = (ulong)0;
            _exists = true;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Create this folder and parent path as specified,
        /// if folder or any path does not exist.
        /// </summary>
        public void Create()
        {
            // Creation is skipped when the folder is known to exist; the cached Exists can make
            // this skip a folder deleted since. After creation it is known to exist, which Delete
            // trusts.
            if (!Exists)
            {
                OrionSession.Orion.CreateDirectory(FullName, OrionSession.Metrics);
                Exists = true;
            }
        }

        /// <summary>
        /// Returns a file for the specified child path.
        /// </summary>
        /// <param name="name">File name.</param>
        /// <returns>OrionFile object.</returns>
        public IFile File(string name)
        {
           return new OrionFile(this, name);
        }

        /// <summary>
        /// Returns a folder for the specified child path.
        /// </summary>
        /// <param name="name">Folder or path name.</param>
        /// <returns>OrionFolder object.</returns>
        public IFolder Folder(string name)
        {
            return new OrionFolder(this, name);
        }

        /// <summary>
        /// The cursor is set after construction, so the enumerator first runs with a null cursor.
        /// </summary>
        public IItems2<IItem> ItemsFromCursor(string cursor = null, FilterBy by = FilterBy.FilesAndDirectories, string find = "*")
        {
            return new OrionItems2(this, by, find) { Cursor = cursor };
        }

        /// <summary>
        /// Returns all of the files and folders in this folder.
        /// </summary>
        /// <param name="by">
        /// <para>Specifies whether to include directories.</para>
        /// <para>Specifies whether to include files.</para> 
        /// <para>Default is to include folders and files.</para>
        /// </param>
        /// <param name="find">
        /// <para>Item filter pattern.</para>
        /// <para>Defaults to wildcard '*'.</para>
        /// <para>Supports regex patterns;</para>
        /// <para>escape ',.,*,+,-,/,|,^,~,{,},(,),&, _'</para>
        /// <para>match = '[a-zA-Z0-9]*'</para>
        /// </param>
        /// <returns>Directory items.</returns>
        public IItems<IItem> Items(FilterBy by = FilterBy.FilesAndDirectories, string find = "*")
        {
            return new OrionItems(this, by, find);
        }

        /// <summary>
        /// Static factory used by ItemsAsync, so the listing can be built on a worker thread.
        /// </summary>
        protected static Func<IFolder, FilterBy, string, IItems<IItem>> asyncItems =
        (IFolder folder, FilterBy filterBy, string filterPattern) =>
        {
            return new OrionItems(folder, filterBy, filterPattern);
        };

        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.FilesAndDirectories, string find = "*")
        {
            // The token is passed to StartNew, so a token cancelled before the task starts skips the listing.
            return Task.Factory.StartNew(() =>
            {
                return asyncItems(this, by, find);
            }, cancellationToken);
        }
        #endregion

        /// <summary>
        /// Gets or sets a value that determines if a folder exists, otherwise false.
        /// </summary>
        public override bool Exists
        {
            get
            {
                if (_exists == null)
                {
                    _exists = GetExists(OrionSession.Orion, FullName, PathHelper, OrionSession.Metrics);
                }
                return (bool)_exists;
            }
            set
            {
                _exists = value;
            }
        }

        /// <summary>
        /// Asserts whether this file is blacklisted.
        /// </summary>
        public override bool IsBlacklisted
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Recursively deletes all files and folders under this folder, including itself.
        /// Returns after status is known.
        /// </summary>
        public override void Delete()
        {
            // Delete is skipped for a folder not known to exist, so deleting a missing folder
            // never throws.
            if (Exists)
            {
                OrionSession.Orion.DeleteDirectory(FullName, OrionSession.Metrics);
                Exists = false;
            }
        }

        /// <summary>
        /// Moves a file or a directory and its contents to a new location.
        /// If modified time not set, not changed.
        /// </summary>
        /// <param name="path">The path to move this file or directory to.</param>
        /// <param name="overwrite">Overwrite destination if exists.</param>
        /// <param name="modifiedTimeUTC">Last write time on directory after Move, otherwise not Changed.</param>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            // A time of 0 is passed when none is given, so the folder keeps its modified time.
            PosixDateTime lastWriteTimeUTC = new PosixDateTime(0u);
            if (modifiedTimeUTC != null)
            {
                lastWriteTimeUTC = (PosixDateTime)modifiedTimeUTC.Value;
                _lastWriteTimeUTC = lastWriteTimeUTC;
            }

            string rooted = OrionSession.GetRootedPath(path);
            OrionSession.Orion.MoveDirectory(FullName, rooted, overwrite, OrionSession.Metrics, lastWriteTimeUTC);
        }

        public override string TransportName
        {
            get
            {
                return _transportName;
            }
        }


        public bool CursorSupported
        {
            get
            {
                return true;
            }
        }

        #region Protected methods

        protected OrionSession OrionSession
        {
            get
            {
                return Session as OrionSession;
            }
        }

        /// <summary>
        /// When the device returns no info, the fields stay unset and the time getter returns
        /// DateTime.MinValue.
        /// </summary>
        protected void GetMetadata()
        {
            var directoryInfo = OrionSession.Orion.GetDirInfo(FullName, OrionSession.Metrics);
            if (directoryInfo != null)
            {
                var time = new PosixDateTime(directoryInfo.Modified);
                _creationTimeUTC = _lastWriteTimeUTC = _lastAccessTimeUTC = time;
                _attributes = ItemAttributes.Normal;
                _size = (ulong)0;
            }
        }

        #endregion

        public override DateTime LastWriteTimeUTC
        {
            get
            {
                // DateTime.MinValue counts as unset, so a zero time is fetched again on each read.
                if (_lastWriteTimeUTC == null || DateTime.MinValue == (DateTime)_lastWriteTimeUTC)
                {
                    GetMetadata();
                }

                if (_lastWriteTimeUTC == null)
                {
                    return DateTime.MinValue;
                }

                return (DateTime)_lastWriteTimeUTC;
            }

            set
            {
                // Setting the write time also sends it to the device at once.
                _lastWriteTimeUTC = value;
                var modified = new PosixDateTime(value);
                OrionSession.Orion.UpdateDirectoryModifiedTime(FullName, modified, OrionSession.Metrics);
            }
        }
    }
}
