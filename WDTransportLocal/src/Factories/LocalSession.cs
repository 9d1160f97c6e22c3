using WDTransport.Factories;
using WDTransport.Functions;
using WDTransportLocal.Functions;

namespace WDTransportLocal.Factories
{
    /// <summary>
    /// The local disk, seen from the path the session was made for.
    /// </summary>
    public class LocalSession : ISession
    {
        private IFolder _folder;

        public LocalSession(string path)
        {
            BasePath = path;
            PathHelper = new LocalPath();
        }

        public string BasePath { get; private set; }

        public IPath PathHelper { get; private set; }

        public IFolder Folder
        {
            get
            {
                if (_folder == null)
                {
                    _folder = new LocalFolder(this, BasePath);
                }
                return _folder;
            }
        }

        /// <summary>
        /// Kept as asked; there is no snapshot service here, so sources are read as they are.
        /// </summary>
        public bool UseSnapshot { get; set; }

        public object Tag { get; set; }

        public void Dispose()
        {
        }
    }
}
