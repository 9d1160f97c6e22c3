namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// Lists one backup (InData.index) in the store, through op listfileswidth.
    /// </summary>
    public class FileLister
    {
        public FileLister(InDataDisposable inData, FileIO fileIO, FolderContents contents)
        {
            InData = inData;
            FileIO = fileIO;
            Contents = contents;
        }

        /// <summary>
        /// The entries of the last listing.
        /// </summary>
        public IEnumerable<FileData> FileList
        {
            get { return Contents.Items; }
        }

        /// <summary>
        /// The files and folders in the folder, as the backup has them.
        /// </summary>
        public void ListFiles(string folderPath)
        {
            List(folderPath);
        }

        /// <summary>
        /// The source folders of the backup, and everything in them.
        /// </summary>
        public void ListBaseFolders()
        {
            List(string.Empty);
        }

        protected InDataDisposable InData { get; set; }
        protected FileIO FileIO { get; set; }
        protected FolderContents Contents { get; set; }

        protected void List(string folderPath)
        {
            Contents.Items.Clear();

            InData.InData.op = (int)Operation.listfileswidth;
            InData.InData.srcfiles = folderPath;
            InData.InData.listentry = (name, modifiedTime, size) => Contents.Items.Add(new FileData(name, modifiedTime, size));

            Engine.abskdop(InData.InData, FileIO);
        }
    }

    public class FolderContents
    {
        public FolderContents()
        {
            Items = new List<FileData>();
        }

        public List<FileData> Items { get; private set; }
    }
}
