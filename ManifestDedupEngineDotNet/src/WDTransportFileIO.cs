namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    using ObsaVio.Backup;
    using WDTransport.Extensions;
    using WDTransport.Factories;
    using WDTransport.Functions;

    #endregion

    /// <summary>
    /// The FileIO set over transport sessions (from SessionCache), for targets that are not
    /// cloud devices: files are transport streams. Open files and folder listings get handles
    /// from ContextHandleManager. A failure hands its exception, as a transport exception, to
    /// ExceptionHandler (a full disk ends the job as a full target) and returns -1. While a
    /// backup runs, the listings of its source folders leave out what it does not back up.
    /// </summary>
    public class WDTransportFileIO
    {
        #region C Runtime Constants

        protected const int O_ACCMODE = 0x3;
        protected const int O_APPEND = 0x8;
        protected const int O_CREAT = 0x100;
        protected const int O_TRUNC = 0x200;
        protected const int O_EXCL = 0x400;
        protected const uint A_SUBDIR = 0x10;

        #endregion

        private static readonly FileIO fileIO = new WDTransportFileIO().Create();

        public static FileIO FileIO
        {
            get { return fileIO; }
        }

        /// <summary>
        /// The plan whose backup runs, set by Engine.PerformBackup for its native call.
        /// </summary>
        internal static IBackupPlan BackupPlan { get; set; }

        /// <summary>
        /// Engine.Cleanup has disposed every open file and listing; their handles are freed here,
        /// and the job's backup plan goes.
        /// </summary>
        public static void Cleanup()
        {
            foreach (int handle in ContextHandleManager.Instance.HandleMap.Keys.Where(h => h != 0).ToList())
            {
                ContextHandleManager.Instance.Free(handle);
            }

            ErrorNumber = ErrNo.NOERROR;
            BackupPlan = null;
        }

        protected static uint ErrorNumber { get; set; }

        protected FileIO Create()
        {
            return new FileIO
            {
                errno = GetErrorNo, stat = Stat, open = Open, openm = OpenM, chmod = ChMod,
                read = Read, write = Write, lseek = LSeek, tell = Tell, close = Close, truncate = Truncate,
                mkdir = MkDir, intraverse = InTraverse, traverse = Traverse, endtraverse = EndTraverse,
                remove = Remove,
            };
        }

        #region Transport

        protected static IFile GetFile(string path)
        {
            return SessionCache.Instance.GetSession(path).Folder.File(path);
        }

        protected static IFolder GetFolder(string path)
        {
            return SessionCache.Instance.GetSession(path).Folder.Folder(path);
        }

        protected virtual bool FileExists(string path, out long size)
        {
            IFile file = GetFile(path);
            size = file.Exists ? (long)file.Size : 0;
            return file.Exists;
        }

        protected virtual OpenFile OpenContext(string path, bool write, bool truncate)
        {
            IFile file = GetFile(path);
            return new StreamFile(write ? file.OpenWrite(truncate) : file.OpenRead(), write);
        }

        protected virtual void RemoveFile(string path)
        {
            GetFile(path).Delete();
        }

        protected virtual _wfinddata64_t FindData(string folderPath, IItem item)
        {
            return FindData(item, item.Name, (long)item.Size, item is IFolder);
        }

        protected static _wfinddata64_t FindData(IItem item, string name, long size, bool isFolder)
        {
            uint attributes = (uint)item.Attributes;

            return new _wfinddata64_t
            {
                attrib = isFolder ? attributes | A_SUBDIR : attributes & ~A_SUBDIR,
                time_create = new PosixDateTime(item.CreationTimeUTC).PosixTime,
                time_access = new PosixDateTime(item.LastAccessTimeUTC).PosixTime,
                time_write = new PosixDateTime(item.LastWriteTimeUTC).PosixTime,
                size = size,
                name = name,
            };
        }

        #endregion

        #region Callbacks

        protected uint GetErrorNo()
        {
            return ErrorNumber;
        }

        /// <summary>
        /// Fills st_mode (0x8000 file, 0x4000 folder) and st_size.
        /// </summary>
        protected int Stat(string path, IntPtr buffer)
        {
            try
            {
                long size;
                Stat64 stat = new Stat64();

                if (FileExists(path, out size))
                {
                    stat.st_mode = 0x8000;
                    stat.st_size = size;
                }
                else if (GetFolder(path).Exists)
                {
                    stat.st_mode = 0x4000;
                }
                else
                {
                    return Error(ErrNo.ENOENT);
                }

                Marshal.StructureToPtr(stat, buffer, false);
                return 0;
            }
            catch (Exception exception)
            {
                return Fail(exception);
            }
        }

        protected int Open(string filename, int oflag)
        {
            return OpenM(filename, oflag, 0);
        }

        /// <summary>
        /// Transport files have no permission bits, so pmode is not used.
        /// </summary>
        protected int OpenM(string filename, int oflag, int pmode)
        {
            try
            {
                long size;
                bool exists = FileExists(filename, out size);

                if (!exists && (oflag & O_CREAT) == 0)
                {
                    return Error(ErrNo.ENOENT);
                }
                if (exists && (oflag & (O_CREAT | O_EXCL)) == (O_CREAT | O_EXCL))
                {
                    return Error(ErrNo.EEXIST);
                }

                OpenFile file = OpenContext(filename, (oflag & O_ACCMODE) != 0, (oflag & O_TRUNC) != 0);
                if ((oflag & O_APPEND) != 0)
                {
                    file.Seek(0, 2);
                }

                return ContextHandleManager.Instance.MakeHandle(file);
            }
            catch (Exception exception)
            {
                return Fail(exception);
            }
        }

        /// <summary>
        /// Transport items have no permission bits: this succeeds for any existing path.
        /// </summary>
        protected int ChMod(string filename, int pmode)
        {
            try
            {
                long size;
                return FileExists(filename, out size) || GetFolder(filename).Exists ? 0 : Error(ErrNo.ENOENT);
            }
            catch (Exception exception)
            {
                return Fail(exception);
            }
        }

        /// <summary>
        /// The bytes read, 0 at the end of the file.
        /// </summary>
        protected int Read(int handle, IntPtr buffer, uint count)
        {
            return (int)OnFile(handle, file =>
            {
                byte[] data = new byte[count];
                int read = file.Read(data, (int)count);
                Marshal.Copy(data, 0, buffer, read);
                return read;
            });
        }

        /// <summary>
        /// The bytes written: all of them, or -1.
        /// </summary>
        protected int Write(int handle, IntPtr buffer, uint count)
        {
            return (int)OnFile(handle, file =>
            {
                byte[] data = new byte[count];
                Marshal.Copy(buffer, data, 0, (int)count);
                file.Write(data, (int)count);
                return count;
            });
        }

        protected long LSeek(int handle, long offset, int origin)
        {
            return origin < 0 || origin > 2 ? Error(ErrNo.EINVAL) : OnFile(handle, file => file.Seek(offset, origin));
        }

        protected long Tell(int handle)
        {
            return LSeek(handle, 0, 1);
        }

        /// <summary>
        /// A file written is finished (committed to the transport) here.
        /// </summary>
        protected int Close(int handle)
        {
            try
            {
                return (int)OnFile(handle, file =>
                {
                    file.Dispose();
                    return 0;
                });
            }
            finally
            {
                ContextHandleManager.Instance.Free(handle);
            }
        }

        protected int Truncate(int handle, int size)
        {
            return (int)OnFile(handle, file =>
            {
                file.Truncate(size);
                return 0;
            });
        }

        /// <summary>
        /// Creates one folder; its parent must exist.
        /// </summary>
        protected int MkDir(string dirname)
        {
            try
            {
                IFolder folder = GetFolder(dirname);
                if (folder.Exists)
                {
                    return Error(ErrNo.EEXIST);
                }

                folder.Create();
                return 0;
            }
            catch (Exception exception)
            {
                return Fail(exception);
            }
        }

        /// <summary>
        /// Lists the folder that fileSpec ends in (a trailing separator), or the entries of its
        /// folder that match its last part ("*.*" is every entry). Returns the listing's handle
        /// with its first entry, or -1 when there is none.
        /// </summary>
        protected IntPtr InTraverse(string fileSpec, IntPtr fileInfo)
        {
            try
            {
                int separator = fileSpec.LastIndexOfAny(new[] { '\\', '/' });
                string folderPath = fileSpec.Substring(0, separator + 1);
                string find = fileSpec.Substring(separator + 1);
                IFolder folder = GetFolder(folderPath);

                if (!folder.Exists)
                {
                    return new IntPtr(Error(ErrNo.ENOENT));
                }

                Listing listing = new Listing(folderPath, folder.Items(FilterBy.FilesAndDirectories, find == "*.*" || find.Length == 0 ? "*" : find));
                if (!Next(listing, fileInfo))
                {
                    listing.Dispose();
                    return new IntPtr(Error(ErrNo.ENOENT));
                }

                return new IntPtr(ContextHandleManager.Instance.MakeHandle(listing));
            }
            catch (Exception exception)
            {
                return new IntPtr(Fail(exception));
            }
        }

        /// <summary>
        /// 0 with the next entry, -1 at the end.
        /// </summary>
        protected long Traverse(IntPtr handle, IntPtr fileInfo)
        {
            object listing;
            ContextHandleManager.Instance.HandleMap.TryGetValue(handle.ToInt32(), out listing);

            try
            {
                return listing is Listing && Next((Listing)listing, fileInfo) ? 0 : Error(ErrNo.ENOENT);
            }
            catch (Exception exception)
            {
                return Fail(exception);
            }
        }

        protected int EndTraverse(IntPtr handle)
        {
            object listing;
            if (!ContextHandleManager.Instance.HandleMap.TryGetValue(handle.ToInt32(), out listing) || !(listing is Listing))
            {
                return Error(ErrNo.EBADF);
            }

            ContextHandleManager.Instance.Free(handle.ToInt32());
            ((Listing)listing).Dispose();
            return 0;
        }

        /// <summary>
        /// Removes a file, or a folder with all it holds.
        /// </summary>
        protected int Remove(string path)
        {
            try
            {
                long size;
                if (FileExists(path, out size))
                {
                    RemoveFile(path);
                    return 0;
                }

                IFolder folder = GetFolder(path);
                if (!folder.Exists)
                {
                    return Error(ErrNo.ENOENT);
                }

                folder.Delete();
                return 0;
            }
            catch (Exception exception)
            {
                return Fail(exception);
            }
        }

        #endregion

        #region Implementation

        protected static int Error(uint errorNumber)
        {
            ErrorNumber = errorNumber;
            return -1;
        }

        /// <summary>
        /// No exception may leave a callback into the native engine.
        /// </summary>
        protected static int Fail(Exception exception)
        {
            try
            {
                ExceptionHandler.Handle(exception.ToTransportException());
            }
            catch
            {
            }

            return Error(exception is System.IO.FileNotFoundException || exception is System.IO.DirectoryNotFoundException ? ErrNo.ENOENT : ErrNo.EINVAL);
        }

        /// <summary>
        /// The result of call on the file open as handle; -1 when there is no such file or the call
        /// fails.
        /// </summary>
        protected static long OnFile(int handle, Func<OpenFile, long> call)
        {
            object file;
            ContextHandleManager.Instance.HandleMap.TryGetValue(handle, out file);
            if (!(file is OpenFile))
            {
                return Error(ErrNo.EBADF);
            }

            try
            {
                return call((OpenFile)file);
            }
            catch (Exception exception)
            {
                return Fail(exception);
            }
        }

        private bool Next(Listing listing, IntPtr fileInfo)
        {
            do
            {
                if (!listing.Items.MoveNext())
                {
                    return false;
                }
            }
            while (!IsBackedUp(listing.FolderPath, listing.Items.Current));

            Marshal.StructureToPtr(FindData(listing.FolderPath, listing.Items.Current), fileInfo, false);
            return true;
        }

        /// <summary>
        /// In a source folder of the running backup, an entry that the plan excludes or the
        /// blacklist names is not backed up; anything else (the store, a restore, a listing) is.
        /// The plan and the blacklist are asked with the path in the source folder's own form.
        /// </summary>
        private static bool IsBackedUp(string folderPath, IItem item)
        {
            IBackupPlan plan = BackupPlan;
            string source = plan == null ? null : plan.IncludedPaths.FirstOrDefault(p => folderPath.StartsWith(p, StringComparison.Ordinal));
            if (source == null)
            {
                return true;
            }

            string separator = source[source.LastIndexOfAny(new[] { '\\', '/' })].ToString();
            string path = source + Regex.Replace(folderPath.Substring(source.Length), @"[\\/]", separator);

            return !BlacklistFactory.IsBlacklisted(path + item.Name, item.Attributes) && (item is IFolder ? plan.IsIncluded(path + item.Name + separator, null) : plan.IsIncluded(path, item.Name));
        }

        /// <summary>
        /// A file open through FileIO.
        /// </summary>
        protected abstract class OpenFile : IDisposable
        {
            public abstract int Read(byte[] data, int count);
            public abstract void Write(byte[] data, int count);

            /// <summary>
            /// origin 0, 1 and 2 are the start, the current position and the end, as in lseek.
            /// </summary>
            public abstract long Seek(long offset, int origin);
            public abstract void Truncate(long size);
            public abstract void Dispose();
        }

        protected class StreamFile : OpenFile
        {
            private readonly IStream stream;
            private readonly bool write;

            public StreamFile(IStream stream, bool write)
            {
                this.stream = stream;
                this.write = write;
            }

            public override int Read(byte[] data, int count)
            {
                return stream.Read(data, count);
            }

            public override void Write(byte[] data, int count)
            {
                stream.Write(data, count);
            }

            public override long Seek(long offset, int origin)
            {
                long start = origin == 0 ? 0 : origin == 1 ? (long)stream.Seek(0, 1) : (long)stream.Size;
                return (long)stream.Seek((ulong)(start + offset));
            }

            /// <summary>
            /// A transport stream cannot change its length.
            /// </summary>
            public override void Truncate(long size)
            {
                throw new NotSupportedException();
            }

            public override void Dispose()
            {
                try
                {
                    if (write)
                    {
                        stream.FinishWrite();
                    }
                }
                finally
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// A folder listing in progress.
        /// </summary>
        protected class Listing : IDisposable
        {
            public Listing(string folderPath, IItems<IItem> items)
            {
                FolderPath = folderPath;
                Items = items;
            }

            public string FolderPath { get; private set; }
            public IItems<IItem> Items { get; private set; }

            public void Dispose()
            {
                Items.Dispose();
            }
        }

        #endregion
    }
}
