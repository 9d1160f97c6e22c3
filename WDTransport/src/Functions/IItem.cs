using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Factories;

namespace WDTransport.Functions
{
    /// <summary>
    /// A file or folder of a session. TransportPath is the session's form of the path, FullName
    /// the form the transport itself uses; a folder's paths end with a separator.
    /// </summary>
    public interface IItem : IDisposable
    {
        ISession Session { get; }

        string TransportPath { get; }

        string FullName { get; }

        string Name { get; }

        string TransportName { get; }

        /// <summary>
        /// Null only for the root.
        /// </summary>
        IFolder Parent { get; }

        /// <summary>
        /// The root folder of the path.
        /// </summary>
        IFolder Root { get; }

        IPath PathHelper { get; }

        bool Exists { get; }

        ulong Size { get; set; }

        ItemAttributes Attributes { get; set; }

        DateTime CreationTimeUTC { get; set; }

        DateTime LastAccessTimeUTC { get; set; }

        DateTime LastWriteTimeUTC { get; set; }

        bool IsBlacklisted { get; }

        /// <summary>
        /// A folder is deleted with everything in it.
        /// </summary>
        void Delete();

        /// <summary>
        /// Moves the item on the transport; this object keeps its own path.
        /// </summary>
        void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null);
    }

    public interface IFolder : IItem
    {
        /// <summary>
        /// Creates this folder, whose parent must exist.
        /// </summary>
        void Create();

        /// <summary>
        /// A file by child name, or by rooted path.
        /// </summary>
        IFile File(string name);

        /// <summary>
        /// A folder by child name, or by rooted path.
        /// </summary>
        IFolder Folder(string name);

        /// <summary>
        /// find is a wildcard ('*' any run, '?' one character) matched against the whole name.
        /// </summary>
        IItems<IItem> Items(FilterBy by = FilterBy.FilesAndDirectories, string find = "*");

        Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.FilesAndDirectories, string find = "*");
    }

    /// <summary>
    /// A folder that lists changes since a cursor.
    /// </summary>
    public interface IFolder2 : IFolder
    {
        IItems2<IItem> ItemsFromCursor(string cursor = null, FilterBy by = FilterBy.FilesAndDirectories, string find = "*");

        bool CursorSupported { get; }
    }

    public interface IFile : IItem
    {
        IStream OpenRead();

        /// <summary>
        /// With overwrite, an existing file starts empty.
        /// </summary>
        IStream OpenWrite(bool overwrite = false);
    }

    /// <summary>
    /// The items of one listing; covariant, so an IItems2 of T can hand out IItems of T.
    /// </summary>
    public interface IItems<out T> : IEnumerator<T>
    {
    }
}
