using WDTransport.Functions;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// A file in the account.
    /// </summary>
    class DropboxFile : DropboxItem, IFile
    {
        public DropboxFile(IFolder parent, string name)
        {
            Session = parent.Session;
            SetPaths(PathHelper.Combine(parent.TransportPath, name), false);
        }

        protected override bool IsFolder
        {
            get { return false; }
        }

        public IStream OpenRead()
        {
            return new DropboxFileStream(this);
        }

        /// <summary>
        /// The server takes a file whole: what is written is uploaded when the write finishes and
        /// replaces the file, with or without overwrite.
        /// </summary>
        public IStream OpenWrite(bool overwrite = false)
        {
            return new DropboxFileStream(this);
        }
    }
}
