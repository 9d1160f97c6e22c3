using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using WDOrionAPI.Serializable;

using WDTransport.Functions;
using WDTransport.Factories;

using WDTransportOrion.Factories;
using WDOrionAPI.Concrete;

namespace WDTransportOrion.Functions
{
    /// <summary>
    /// WDOS file.
    /// </summary>
    public class OrionFile : OrionItem, IFile
    {
        #region Public constructor

        /// <summary>
        /// Initializes a new instance of the OrionFile class representing a file
        /// not found and not created. An error occurred while retrieving status for the path.
        /// </summary>
        /// <param name="parent">Parent folder.</param>
        /// <param name="name">File name.</param>
        /// <param name="size">File size. Default is 0.</param>
        public OrionFile(IFolder parent, string name, ulong size = 0)
        {
            // The null and empty checks throw NullReferenceException rather than
            // ArgumentException, so callers catching by type must expect that.
            if (parent == null)
            {
                throw new NullReferenceException("IFolder parent cannot be null.");
            }

            if (name == null)
            {
                throw new NullReferenceException("File name cannot be null.");
            }

            // Only the empty string reaches this check, since null was rejected above.
            if (string.IsNullOrEmpty(name))
            {
                throw new NullReferenceException("File name not specified.");
            }

            Session = parent.Session;
            TransportPath = PathHelper.Combine(parent.TransportPath, name);
            FullName = PathHelper.GetAbsolutePath(TransportPath);
            Name = PathHelper.GetFileName(TransportPath);

            // A size of 0 leaves _size null, so the first Size read queries the device for
            // metadata instead of trusting a zero.
            if (size != 0)
            {
                _size = size;
            }
        }
        /// <summary>
        /// Initializes a new instance of the OrionFile class representing a file.
        /// </summary>
        /// <param name="session">Orion session</param>
        /// <param name="fileInfo">File Meta data information.</param>
        public OrionFile(ISession session, MetaDbInfoFile fileInfo)
        {
            if (session == null)
            {
                throw new NullReferenceException("ISession session cannot be null.");
            }

            Session = session;
            Size = fileInfo.Size;
            FullName = fileInfo.FullPath;
            // The transport path is built from the session URL plus the device path with leading
            // separators trimmed, so Combine does not treat it as rooted and drop the URL.
            TransportPath = PathHelper
                .GetAbstractPath(
                        PathHelper.Combine(
                            OrionSession.Url.ToString(),
                            FullName.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            Path.AltDirectorySeparatorChar));
            Name = PathHelper.GetFileName(FullName);

            // A negative modified time is clamped to 0 before the cast to uint, which would
            // otherwise wrap to a large timestamp.
            if (fileInfo.Modified < 0)
            {
                fileInfo.Modified = 0;
            }
            // Creation, write and access times all take the single modified time, as the listing
            // carries no other times.
            var time = new PosixDateTime((uint)fileInfo.Modified);
            _creationTimeUTC = _lastWriteTimeUTC = _lastAccessTimeUTC = time;
            _size = fileInfo.Size;
            _attributes = ItemAttributes.Normal;
            // A deleted entry in the metadata still yields an object, but one that reports Exists
            // as false.
            _exists = !fileInfo.IsDeleted;
        }
        /// <summary>
        /// Initializes a new instance of the OrionFile class representing a file.
        /// </summary>
        /// <param name="session">Orion session</param>
        /// <param name="fileInfo">File Meta data information.</param>
        public OrionFile(ISession session, FileComponent fileInfo)
        {
            if (session == null)
            {
                throw new NullReferenceException("ISession session cannot be null.");
            }

            Session = session;
            Size = fileInfo.Size;
            FullName = fileInfo.FullPath;
            TransportPath = PathHelper
                .GetAbstractPath(
                        PathHelper.Combine(
                            OrionSession.Url.ToString(),
                            FullName.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            Path.AltDirectorySeparatorChar));
            Name = PathHelper.GetFileName(FullName);

            // Components from a folder listing are taken as existing, so Exists never queries the
            // device for them.
            var time = new PosixDateTime(fileInfo.ModifiedTime);
            _creationTimeUTC = _lastWriteTimeUTC = _lastAccessTimeUTC = time;
            _size = fileInfo.Size;
            _attributes = ItemAttributes.Normal;
            _exists = true;
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Extension of the file name.
        /// </summary>
        public string Extension
        {
            get
            {
                return PathHelper.GetFileExtension(Name);
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Opens a file for writing.
        /// </summary>
        /// <returns>File data writer stream.</returns>
        public IStream OpenWrite(bool overwrite = false)
        {
            // With overwrite, the existing file is deleted first so the new writes start on an
            // empty file rather than over old data.
            if (overwrite && Exists)
            {
                Delete();
            }
            // Reading and writing share one stream type, whose offset starts at 0.
            return new OrionFileStream(this);
        }

        /// <summary>
        /// Opens a file for reading.
        /// </summary>
        /// <returns>File data reader stream.</returns>
        public IStream OpenRead()
        {
            return new OrionFileStream(this);
        }

        /// <summary>
        /// Copies the file from the specific input stream.
        /// </summary>
        /// <param name="notifyItem">Notify delegate.</param>
        /// <param name="sourceStream">Stream reader from local.</param>
        /// <param name="cancellationToken">Task cancellation token.</param>
        /// <param name="overwrite">If set overwrites existing file. Default safe is false.</param>
        /// <param name="notify">File copy progress notify.</param>
        public void Copy(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            if (!overwrite && Exists)
            {
                // The HRESULT is built from the Win32 facility and ERROR_ALREADY_EXISTS,
                // 0x80000000 | 7 << 16 | 183 = 0x800700B7, so callers see the usual "already
                // exists" error.
                int hresult = unchecked((int)(0x80000000 | FACILITY_WIN32 << 16 | ERROR_ALREADY_EXISTS));
                Marshal.ThrowExceptionForHR(hresult);
            }
            CopyStream(notifyItem, sourceStream, cancellationToken, overwrite, notify);
        }

        /// <summary>
        /// Copies the file asynchronously from the specific input stream.
        /// </summary>
        /// <param name="notifyItem">Notify delegate.</param>
        /// <param name="sourceStream">Stream reader from local.</param>
        /// <param name="cancellationToken">Task cancellation token.</param>
        /// <param name="overwrite">If set overwrites existing file. Default safe is false.</param>
        /// <param name="notify">File copy progress notify.</param>
        /// <returns>Asynchronous task.</returns>
        public Task CopyAsync(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            // The existence check runs on the calling thread, so the conflict surfaces as a thrown
            // exception, not as a faulted task.
            if (!overwrite && Exists)
            {
                int hresult = unchecked((int)(0x80000000 | FACILITY_WIN32 << 16 | ERROR_ALREADY_EXISTS));
                Marshal.ThrowExceptionForHR(hresult);
            }

            // The token is passed to StartNew, so a token cancelled before the task starts stops
            // the copy from running at all.
            return Task.Factory.StartNew(() =>
            {
                CopyStream(notifyItem, sourceStream, cancellationToken, overwrite, notify);
            },
            cancellationToken);
        }

        /// <summary>
        /// Copies this file to another file source.
        /// </summary>
        /// <param name="source">Source file.</param>
        /// <param name="cancellationToken">Task cancellation token.</param>
        /// <param name="overwrite">
        /// <para>If destination file exists:</para>
        /// <para>True: Will overwrite.</para>
        /// <para>False: Copy will fail. Existing file safe checked by default.</para>
        /// </param>
        /// <param name="notify">File copy progress notify.</param>
        public void Copy(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            if (!overwrite && Exists)
            {
                int hresult = unchecked((int)(0x80000000 | FACILITY_WIN32 << 16 | ERROR_ALREADY_EXISTS));
                Marshal.ThrowExceptionForHR(hresult);
            }
            CopyFile(source, cancellationToken, overwrite, notify);
        }

        /// <summary>
        /// Asynchronously copies this file to another file source.
        /// </summary>
        /// <param name="source">Source file.</param>
        /// <param name="cancellationToken">Task cancellation token.</param>
        /// <param name="overwrite">
        /// <para>If destination file exists:</para>
        /// <para>True: Will overwrite.</para>
        /// <para>False: Copy will fail. Existing file safe checked by default.</para>
        /// </param>
        /// <param name="notify">File copy progress notify.</param>
        /// <returns>Asynchronous task.</returns>
        public Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            if (!overwrite && Exists)
            {
                int hresult = unchecked((int)(0x80000000 | FACILITY_WIN32 << 16 | ERROR_ALREADY_EXISTS));
                Marshal.ThrowExceptionForHR(hresult);
            }

            return Task.Factory.StartNew(() =>
            {
                CopyFile(source, cancellationToken, overwrite, notify);
            },
            cancellationToken);
        }

        #endregion
        #region Protected internal methods

        /// <summary>
        /// This is null when the session is not an OrionSession, and every device call through it
        /// then throws.
        /// </summary>
        internal OrionSession OrionSession
        {
            get
            {
                return Session as OrionSession;
            }
        }

        /// <summary>
        /// Copies the stream to a file stream.
        /// </summary>
        /// <param name="notifyItem">Notify delegate.</param>
        /// <param name="sourceStream">Stream source.</param>
        /// <param name="destinationStream">
        /// Destination file source.
        /// </param>
        /// <param name="token">Task cancellation token.</param>
        /// <param name="notify">File copy progress notify.</param>
        void Copy(IItem notifyItem, IStream sourceStream, IStream destinationStream, CancellationToken token, FileCopyProgressDelegate<IItem, ulong, ulong> notify)
        {
            // The progress callback is wrapped so the notify item is passed along with the copied
            // and total byte counts.
            CopyProgressDelegate<ulong, ulong> copyNotify = null;

            if (notify != null)
            {
                copyNotify = (copied, total) =>
                {
                    notify(notifyItem, copied, total);
                };
            }
            // The destination stream pulls from the source; progress and cancellation are handled
            // inside Write.
            destinationStream.Write(sourceStream, token, copyNotify, null);
        }

        /// <summary>
        /// <para>Copy stream to the this file opening stream as specified,</para>
        /// <para>if overwrite specified allows or otherwise throws an exception.</para>
        /// <para>If any exception is thrown this file is deleted.</para>
        /// </summary>
        /// <param name="notifyItem">Notify delegate.</param>
        /// <param name="sourceStream">Stream to copy to this file.</param>
        /// <param name="token">Task cancellation token.</param>
        /// <param name="overwrite">
        /// <para>If set allows overwriting of this file and or blind copy;</para>
        /// <para>otherwise overwritting overwriting is not permited.</para>
        /// <para>overwrite is false by default, safe enabled.</para>
        /// </param>
        /// <param name="notify">File copy progress notify.</param>
        void CopyStream(IItem notifyItem, IStream sourceStream, CancellationToken token, bool overwrite, FileCopyProgressDelegate<IItem, ulong, ulong> notify)
        {
            // The flag is set only after OpenWrite succeeds, so a failure while opening, such as
            // an existing file, never deletes the existing file.
            bool fileCreated = false;
            try
            {
                using (var fileSource = OpenWrite(overwrite))
                {
                    fileCreated = true;
                    Copy(notifyItem, sourceStream, fileSource, token, notify);
                }
            }
            catch
            {
                // A partial file left by a failed or cancelled copy is removed before the
                // exception is rethrown.
                if (fileCreated)
                {
                    Delete();
                }
                throw;
            }
        }

        /// <summary>
        /// Copies from a source file to a destination file,
        /// if exceptions is thrown while copying it is deleted.
        /// </summary>
        /// <param name="source">Source file to copy.</param>
        /// <param name="token">Task cancellation token.</param>
        /// <param name="overwrite">If set overwtites otherwise throws file already exists exception.</param>
        /// <param name="notify">File copy progress notify.</param>
        void CopyFile(IFile source, CancellationToken token, bool overwrite, FileCopyProgressDelegate<IItem, ulong, ulong> notify)
        {
            bool fileCreated = false;
            try
            {
                // The source is opened before the destination, so a source that cannot be read
                // never creates or deletes the destination.
                using (var sourceFile = source.OpenRead())
                {
                    using (var destination = OpenWrite(overwrite))
                    {
                        fileCreated = true;
                        // Progress is reported against the source file as the notify item.
                        Copy(source, sourceFile, destination, token, notify);
                    }
                }
            }
            catch
            {
                if (fileCreated)
                {
                    Delete();
                }
                throw;
            }
        }

        /// <summary>
        /// Deletes this file.
        /// </summary>
        public override void Delete()
        {
            OrionSession.Orion.DeleteFile(FullName, OrionSession.Metrics);
            _exists = null;
        }

        /// <summary>
        /// Moves a file or a directory and its contents to a new location.
        /// If modified time not set, not changed.
        /// </summary>
        /// <param name="path">The path to move this file or directory to.</param>
        /// <param name="overwrite">Overwrite destination if exists.</param>
        /// <param name="modifiedTimeUTC">Last write time on file after Move, otherwise not Changed.</param>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            // A time of 0 is passed when no time is given, and the move then keeps the file's
            // modified time.
            PosixDateTime lastWriteTimeUTC = new PosixDateTime(0u);
            if (modifiedTimeUTC != null)
            {
                lastWriteTimeUTC = (PosixDateTime)modifiedTimeUTC.Value;
                // The cached write time is updated before the move, so it holds even if the move
                // call throws.
                _lastWriteTimeUTC = lastWriteTimeUTC;
            }

            // The destination path is rooted against the session before the move, as FullName is
            // already a device path.
            string rooted = OrionSession.GetRootedPath(path);
            OrionSession.Orion.MoveFile(FullName, rooted, overwrite, OrionSession.Metrics, lastWriteTimeUTC);
        }

        /// <summary>
        /// Gets or sets if a file exists.
        /// </summary>
        public override bool Exists
        {
            get
            {
                // Existence is queried once and cached; later changes on the device are not seen
                // until the setter or Delete resets it.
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
        /// Returns the cached size without a device query, with 0 when unknown; the stream uses it
        /// to avoid a round trip on every write.
        /// </summary>
        public ulong InternalSize
        {
            get
            {
                if (_size == null)
                {
                    return 0;
                }
                return (ulong)_size;
            }
        }

        /// <summary>
        /// The last know size of this file.
        /// </summary>
        public override ulong Size
        {
            get
            {
                // Only a null size triggers the query, so a known size of 0 is not fetched again.
                if (_size == null)
                {
                    // try to resolve attributes
                    GetMetadata();
                }

                return InternalSize;
            }
            set
            {
                _size = value;
            }
        }

        /// <summary>
        /// Retrieves the size, times and attributes of this file.
        /// </summary>
        protected void GetMetadata()
        {
            var fileInfo = OrionSession.Orion.GetFileInfo(FullName, OrionSession.Metrics);
            // When the device returns no info, the fields stay unset and the getters fall back to
            // 0 or DateTime.MinValue.
            if (fileInfo != null)
            {
                _size = fileInfo.Size;
                var time = new PosixDateTime(fileInfo.Modified);
                _creationTimeUTC = _lastWriteTimeUTC = _lastAccessTimeUTC = time;
                _attributes = ItemAttributes.Normal;
            }
        }

        public override ItemAttributes Attributes
        {
            get
            {
                if (_attributes == null)
                {
                    _attributes = ItemAttributes.Normal;
                }

                return (ItemAttributes)_attributes;
            }


            set
            {
                _attributes = value;
            }
        }

        public override DateTime CreationTimeUTC
        {
            get
            {
                // DateTime.MinValue counts as unset as well, so a zero time read earlier is
                // fetched again on each access.
                if (_creationTimeUTC == null || DateTime.MinValue == (DateTime)_creationTimeUTC)
                {
                    GetMetadata();
                }

                if (_creationTimeUTC == null)
                {
                    return DateTime.MinValue;
                }

                return (DateTime)_creationTimeUTC;
            }

            set
            {
                _creationTimeUTC = value;
            }
        }

        public override DateTime LastAccessTimeUTC
        {
            get
            {
                if (_lastAccessTimeUTC == null || DateTime.MinValue == (DateTime)_lastAccessTimeUTC)
                {
                    GetMetadata();
                }

                if (_lastAccessTimeUTC == null)
                {
                    return DateTime.MinValue;
                }

                return (DateTime)_lastAccessTimeUTC;
            }

            set
            {
                _lastAccessTimeUTC = value;
            }
        }

        public override DateTime LastWriteTimeUTC
        {
            get
            {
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

            // Setting the write time also sends it to the device at once, unlike the other time
            // setters, which only change the cache.
            set
            {
                _lastWriteTimeUTC = value;
                var modified = new PosixDateTime(value);
                OrionSession.Orion.UpdateFileModifiedTime(FullName, modified, OrionSession.Metrics);
            }
        }

        #endregion

        /// <summary>
        /// Win32 facility code used to build the HRESULT for "already exists".
        /// </summary>
        private const int FACILITY_WIN32 = 7;
        /// <summary>
        /// Win32 error code for a file that already exists.
        /// </summary>
        private const int ERROR_ALREADY_EXISTS = 183;
    }
}
