using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using WDTransport.Factories;
using WDTransport.Functions;

namespace WDTransportLocal.Functions
{
    /// <summary>
    /// A file or folder on the local disk; every property reads the disk anew, and both path
    /// forms are the path as given.
    /// </summary>
    public abstract class LocalItem : BaseItem
    {
        protected LocalItem(ISession session, string path)
        {
            Session = session;
            TransportPath = FullName = path;
            Name = PathHelper.GetFileName(path.TrimEnd('\\', '/'));
        }

        internal string DiskPath
        {
            get { return LocalPath.ToDiskPath(FullName); }
        }

        protected abstract FileSystemInfo Info { get; }

        /// <summary>
        /// Existence is always read from the disk, so a value set is not kept.
        /// </summary>
        public override bool Exists
        {
            get { return Info.Exists; }
            set { }
        }

        public override ItemAttributes Attributes
        {
            get { return (ItemAttributes)Info.Attributes; }
            set { Info.Attributes = (FileAttributes)value; }
        }

        public override DateTime CreationTimeUTC
        {
            get { return Info.CreationTimeUtc; }
            set { Info.CreationTimeUtc = value; }
        }

        public override DateTime LastAccessTimeUTC
        {
            get { return Info.LastAccessTimeUtc; }
            set { Info.LastAccessTimeUtc = value; }
        }

        public override DateTime LastWriteTimeUTC
        {
            get { return Info.LastWriteTimeUtc; }
            set { Info.LastWriteTimeUtc = value; }
        }
    }

    public class LocalFolder : LocalItem, IFolder
    {
        /// <summary>
        /// A separator is added to a path that does not end with one.
        /// </summary>
        public LocalFolder(ISession session, string path)
            : base(session, path.EndsWith("/") || path.EndsWith("\\") ? path : path + "/")
        {
        }

        protected override FileSystemInfo Info
        {
            get { return new DirectoryInfo(DiskPath); }
        }

        public override ulong Size
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Creates this one folder; a missing parent throws DirectoryNotFoundException
        /// (IFolderExtension.CreateFullPath makes the ancestors).
        /// </summary>
        public void Create()
        {
            if (!Exists)
            {
                if (!Parent.Exists)
                {
                    throw new DirectoryNotFoundException(Parent.FullName);
                }
                Directory.CreateDirectory(DiskPath);
            }
        }

        public IFile File(string name)
        {
            return new LocalFile(Session, PathHelper.Combine(TransportPath, name));
        }

        public IFolder Folder(string name)
        {
            return new LocalFolder(Session, PathHelper.Combine(TransportPath, name));
        }

        public IItems<IItem> Items(FilterBy by = FilterBy.FilesAndDirectories, string find = "*")
        {
            return new LocalItems(this, by, find);
        }

        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.FilesAndDirectories, string find = "*")
        {
            return Task.Factory.StartNew(() => Items(by, find), cancellationToken);
        }

        /// <summary>
        /// Deletes the folder with everything in it; a missing folder is left alone.
        /// </summary>
        public override void Delete()
        {
            if (Exists)
            {
                Directory.Delete(DiskPath, true);
            }
        }

        /// <summary>
        /// With overwrite, a folder already at path is deleted first.
        /// </summary>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            var destination = LocalPath.ToDiskPath(path).TrimEnd('/');
            if (overwrite && Directory.Exists(destination))
            {
                Directory.Delete(destination, true);
            }
            Directory.Move(DiskPath.TrimEnd('/'), destination);
            if (modifiedTimeUTC != null)
            {
                Directory.SetLastWriteTimeUtc(destination, modifiedTimeUTC.Value);
            }
        }
    }

    public class LocalFile : LocalItem, IFile
    {
        public LocalFile(ISession session, string path)
            : base(session, path)
        {
        }

        protected override FileSystemInfo Info
        {
            get { return new FileInfo(DiskPath); }
        }

        /// <summary>
        /// The length on disk, 0 for a missing file; a value set is not kept.
        /// </summary>
        public override ulong Size
        {
            get
            {
                var info = new FileInfo(DiskPath);
                return info.Exists ? (ulong)info.Length : 0;
            }
            set { }
        }

        public IStream OpenRead()
        {
            return new LocalFileStream(new FileStream(DiskPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        /// <summary>
        /// Creates the file if missing; overwrite empties an existing one. The stream can be
        /// read as well.
        /// </summary>
        public IStream OpenWrite(bool overwrite = false)
        {
            return new LocalFileStream(new FileStream(DiskPath, overwrite ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read));
        }

        /// <summary>
        /// A missing file is left alone.
        /// </summary>
        public override void Delete()
        {
            if (Exists)
            {
                System.IO.File.Delete(DiskPath);
            }
        }

        /// <summary>
        /// With overwrite, a file already at path is replaced.
        /// </summary>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            var destination = LocalPath.ToDiskPath(path);
            if (overwrite && System.IO.File.Exists(destination))
            {
                System.IO.File.Delete(destination);
            }
            System.IO.File.Move(DiskPath, destination);
            if (modifiedTimeUTC != null)
            {
                System.IO.File.SetLastWriteTimeUtc(destination, modifiedTimeUTC.Value);
            }
        }
    }
}
