/*
 * Sends the FileIO callbacks for paths on a cloud device session to BreakupFile, whose files are
 * block folders, and all other paths to the base transport calls. IsCloud decides this for each
 * path through the session that SessionCache holds for its root. The set is built once into a
 * static field.
 */
namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using WDTransport.Factories;
    using WDTransport.Functions;

    #endregion

    /// <summary>
    /// The FileIO set for cloud device targets: every file on a cloud device session is a
    /// BreakupFile (a folder "." plus its name, holding its blocks), so no transport file is ever
    /// rewritten in part; folders are the transport's own. Files elsewhere (the sources) are
    /// plain transport files.
    /// </summary>
    public class WDTransportBreakupFileIO : WDTransportFileIO
    {
        private static readonly FileIO breakupFileIO = new WDTransportBreakupFileIO().Create();

        /// <summary>
        /// Because of new, callers get this set only when they name this class;
        /// WDTransportFileIO.FileIO still gives the plain set.
        /// </summary>
        public static new FileIO FileIO
        {
            get { return breakupFileIO; }
        }

        protected static bool IsCloud(string path)
        {
            // GetSession creates and caches the session for a root it has not seen, so this check
            // can open the session the job then keeps using.
            return SessionFactory.IsCloudDeviceSesion(SessionCache.Instance.GetSession(path));
        }

        protected override bool FileExists(string path, out long size)
        {
            if (!IsCloud(path))
            {
                return base.FileExists(path, out size);
            }

            // The out value must be set on every path out of the method, so a missing block folder
            // reports size 0.
            size = 0;
            if (!BreakupFile.Exists(path))
            {
                return false;
            }

            using (BreakupFile file = new BreakupFile(path))
            {
                size = file.Size;
            }
            return true;
        }

        protected override OpenFile OpenContext(string path, bool write, bool truncate)
        {
            if (!IsCloud(path))
            {
                return base.OpenContext(path, write, truncate);
            }
            // A truncating open removes the existing block folder first, so the new BreakupFile
            // starts empty; without truncate nothing is removed.
            if (truncate && BreakupFile.Exists(path))
            {
                BreakupFile.Remove(path);
            }
            return new BlockFile(new BreakupFile(path));
        }

        protected override void RemoveFile(string path)
        {
            if (IsCloud(path))
            {
                BreakupFile.Remove(path);
            }
            else
            {
                base.RemoveFile(path);
            }
        }

        /// <summary>
        /// A block folder is listed as the file it holds.
        /// </summary>
        protected override _wfinddata64_t FindData(string folderPath, IItem item)
        {
            IFolder folder = item as IFolder;
            // For example, a folder ".data" holding metadata.json is listed as the file "data"
            // with its BreakupFile's size. InTraverse's folderPath keeps its trailing separator,
            // so folderPath + name is that file's path.
            if (folder != null && item.Name.StartsWith(".") && IsCloud(folderPath) && folder.File("metadata.json").Exists)
            {
                long size;
                string name = item.Name.Substring(1);
                FileExists(folderPath + name, out size);
                return FindData(item, name, size, false);
            }

            return base.FindData(folderPath, item);
        }

        protected class BlockFile : OpenFile
        {
            private readonly BreakupFile file;

            public BlockFile(BreakupFile file)
            {
                this.file = file;
            }

            public override int Read(byte[] data, int count)
            {
                return file.Read(data, count);
            }

            public override void Write(byte[] data, int count)
            {
                file.Write(data, count);
            }

            public override long Seek(long offset, int origin)
            {
                return file.Seek(offset, origin);
            }

            public override void Truncate(long size)
            {
                file.Size = size;
            }

            public override void Dispose()
            {
                file.Dispose();
            }
        }
    }
}
