using System;
using System.Globalization;
using System.Net;

using WDTransport.Functions;
using WDTransportDropbox.Factories;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// A file or folder in the account. TransportPath is its dropbox: path, FullName its https
    /// form. Exists is asked of the server each time; size and times come from the last metadata
    /// the server gave (fetched when there is none). The API sets no times or attributes, so what
    /// is assigned to them is not kept.
    /// </summary>
    public abstract class DropboxItem : BaseItem
    {
        internal DropboxMetadata Metadata { get; set; }

        internal DropboxSession DropboxSession
        {
            get { return Session as DropboxSession; }
        }

        protected abstract bool IsFolder { get; }

        /// <summary>
        /// Takes a path in either form; a folder's paths end with a separator.
        /// </summary>
        protected void SetPaths(string path, bool isFolder)
        {
            TransportPath = PathHelper.GetAbstractPath(path).TrimEnd('\\', '/') + (isFolder ? "\\" : string.Empty);
            FullName = PathHelper.GetAbsolutePath(TransportPath);
            Name = PathHelper.GetFileName(TransportPath.TrimEnd('\\'));
        }

        private DropboxMetadata KnownMetadata
        {
            get
            {
                if (Metadata == null)
                {
                    Metadata = DropboxSession.GetMetadata(FullName);
                }
                return Metadata;
            }
        }

        public override bool Exists
        {
            get
            {
                Metadata = DropboxSession.GetMetadata(FullName);
                return Metadata != null && Metadata.IsDir == IsFolder;
            }
            set
            {
            }
        }

        public override ulong Size
        {
            get { return KnownMetadata == null ? 0 : KnownMetadata.Bytes; }
            set { }
        }

        public override ItemAttributes Attributes
        {
            get { return ItemAttributes.Normal; }
            set { }
        }

        /// <summary>
        /// The one time the server keeps, DateTime.MinValue for an item that does not exist.
        /// </summary>
        public override DateTime LastWriteTimeUTC
        {
            get
            {
                return KnownMetadata == null ? DateTime.MinValue
                    : DateTimeOffset.ParseExact(KnownMetadata.Modified, "ddd, dd MMM yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture).UtcDateTime;
            }
            set { }
        }

        public override DateTime CreationTimeUTC
        {
            get { return LastWriteTimeUTC; }
            set { }
        }

        public override DateTime LastAccessTimeUTC
        {
            get { return LastWriteTimeUTC; }
            set { }
        }

        /// <summary>
        /// A folder goes with everything in it; a missing item is no error.
        /// </summary>
        public override void Delete()
        {
            DropboxSession.FileOperation("delete", new[] { HttpStatusCode.NotFound }, "path", FullName);
            Metadata = null;
        }

        /// <summary>
        /// With overwrite, what is at path is deleted first, since the server moves nothing onto
        /// an existing item. The server keeps its own times, so modifiedTimeUTC is not used.
        /// </summary>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            if (overwrite)
            {
                DropboxSession.FileOperation("delete", new[] { HttpStatusCode.NotFound }, "path", path);
            }
            DropboxSession.FileOperation("move", null, "from_path", FullName, "to_path", path);
            Metadata = null;
        }
    }
}
