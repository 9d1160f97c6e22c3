using System.Threading;
using System.Threading.Tasks;

using WDTransport.Factories;
using WDTransport.Functions;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// A folder in the account; a name given to File or Folder is a child name or a rooted path
    /// in either form.
    /// </summary>
    class DropboxFolder : DropboxItem, IFolder
    {
        /// <summary>
        /// The folder at path, or at the session's base path when path is empty.
        /// </summary>
        public DropboxFolder(ISession session, string path)
        {
            Session = session;
            SetPaths(PathHelper.Combine(session.BasePath, path), true);
        }

        public DropboxFolder(IFolder parent, string name)
        {
            Session = parent.Session;
            SetPaths(PathHelper.Combine(parent.TransportPath, name), true);
        }

        protected override bool IsFolder
        {
            get { return true; }
        }

        /// <summary>
        /// Creates the folder unless it exists; its parent must exist.
        /// </summary>
        public void Create()
        {
            if (!Exists)
            {
                DropboxSession.FileOperation("create_folder", null, "path", FullName);
            }
        }

        public IFile File(string name)
        {
            return new DropboxFile(this, name);
        }

        public IFolder Folder(string name)
        {
            return new DropboxFolder(this, name);
        }

        public IItems<IItem> Items(FilterBy by = FilterBy.FilesAndDirectories, string find = "*")
        {
            return new DropboxItems(this, by, find);
        }

        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.FilesAndDirectories, string find = "*")
        {
            return Task.Factory.StartNew(() => Items(by, find), cancellationToken);
        }
    }
}
