using System;
using WDTransport.Factories;

namespace WDTransport.Functions
{
    /// <summary>
    /// Base of a transport's files and folders: the constructors of the transport set the paths
    /// and the session; Parent and Root are found through the session's root folder.
    /// </summary>
    public abstract class BaseItem : IItem
    {
        private IFolder _root;

        public ISession Session { get; protected set; }

        public string Name { get; protected set; }

        public string FullName { get; protected set; }

        public string TransportPath { get; protected set; }

        public virtual string TransportName
        {
            get { return Name; }
        }

        public virtual IPath PathHelper
        {
            get { return Session.PathHelper; }
        }

        /// <summary>
        /// Null at the root, whose path has no parent.
        /// </summary>
        public IFolder Parent
        {
            get
            {
                var parentPath = PathHelper.GetParentDirectory(TransportPath);
                return string.IsNullOrEmpty(parentPath) ? null : Session.Folder.Folder(parentPath);
            }
        }

        public virtual IFolder Root
        {
            get
            {
                if (_root == null)
                {
                    _root = Session.Folder.Folder(PathHelper.GetPathRoot(TransportPath));
                }
                return _root;
            }
            protected set
            {
                _root = value;
            }
        }

        /// <summary>
        /// Asks the blacklist plugin for this path.
        /// </summary>
        public virtual bool IsBlacklisted
        {
            get { return BlacklistFactory.IsBlacklisted(FullName, Attributes); }
        }

        public abstract bool Exists { get; set; }

        public abstract ulong Size { get; set; }

        public abstract ItemAttributes Attributes { get; set; }

        public abstract DateTime CreationTimeUTC { get; set; }

        public abstract DateTime LastAccessTimeUTC { get; set; }

        public abstract DateTime LastWriteTimeUTC { get; set; }

        public abstract void Delete();

        public abstract void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null);

        public void Dispose()
        {
        }
    }
}
