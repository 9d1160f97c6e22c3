/*
 * Presents one seekable file that is stored as a folder next to the given path, named with a
 * leading dot, holding "metadata.json" (Size and BlockSize) and one file per block named by the
 * block's starting offset. Read and Write pass through a single in-memory Block buffer.
 * ReadCurrentBlock loads the block that contains Position, first saving the previous block if it
 * is dirty. WriteCurrentBlock saves a block through a ".temp" file that is then moved over the
 * block file. Position, Block, CurrentFile and IsBlockDirty are shared state across these calls.
 * Changes stay in memory until Flush, Close or Dispose writes the pending block and then the
 * metadata.
 */
namespace ManifestDedupEngineDotNet
{
    #region Using Directives

    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Security;
    using System.IO;

    using WDTransport.Factories;
    using WDTransport.Functions;

    #endregion

    /// <summary>
    /// Emulate a file interface interacting with a set of files that each contain one block of the data.
    /// </summary>
    public class BreakupFile : IDisposable
    {
        public BreakupFile(string filename)
        {
            // The folder is created before metadata is read, so a new name starts with an empty
            // folder and default metadata.
            ContainingFolder = GetContainingFolder(filename);
            ContainingFolder.Create();
            MetaDataFile = ContainingFolder.File("metadata.json");

            // ReadMetaData has to run before Block is allocated, because BlockSize comes from
            // MetaData (262144 for a new file or a stored zero); the buffer length is fixed from
            // here on.
            ReadMetaData();
            Block = new byte[BlockSize];
        }

        /// <summary>
        /// The setter does not mark metadata dirty; ReadMetaData sets IsDirty itself after
        /// assigning a default.
        /// </summary>
        public int BlockSize
        {
            get { return MetaData.BlockSize; }
            set { MetaData.BlockSize = value; }
        }

        /// <summary>
        /// Setting Size marks the metadata dirty so the next Flush rewrites metadata.json; only
        /// Write and its error path set it.
        /// </summary>
        public long Size
        {
            get { return MetaData.Size; }
            set
            {
                MetaData.Size = value;
                MetaData.IsDirty = true;
            }
        }

        /// <summary>
        /// Any value is accepted, including one past Size; the current block and the offset inside
        /// it are derived from this value.
        /// </summary>
        public long Position { get; set; }

        /// <summary>
        /// Tests for the block folder, not for a file at the given path.
        /// </summary>
        public static bool Exists(string filename)
        {
            IFolder folder = GetContainingFolder(filename);
            return folder.Exists;
        }

        /// <summary>
        /// This keeps loading blocks until count bytes, or all bytes up to Size, are copied, and
        /// returns how many were copied (0 at the end of the file).
        /// </summary>
        public int Read(byte[] data, int count)
        {
            int bytesRead = 0;
            // Limits count to the bytes left before Size: with Size 10, Position 8 and count 5
            // only 2 bytes are read; a Position at or past Size gives 0.
            count = (int)Math.Min(count, Math.Max(0, Size - Position));

            while (bytesRead < count)
            {
                // Called on each pass because Position may have crossed into the next block file.
                ReadCurrentBlock();

                // With 262144-byte blocks, Position 262140 and count 10, the first pass copies 4
                // bytes and the second copies 6 from offset 0 of the next block.
                int bytesToRead = Math.Min(Block.Length - CurrentBlockPosition, count - bytesRead);

                Array.Copy(Block, CurrentBlockPosition, data, bytesRead, bytesToRead);

                Position += bytesToRead;
                bytesRead += bytesToRead;
            }

            return bytesRead;
        }

        /// <summary>
        /// Copies count bytes from the start of data to Position, block by block, growing Size when
        /// it writes past the end; the data stays in Block until another block is loaded or Flush
        /// runs.
        /// </summary>
        public int Write(byte[] data, int count)
        {
            long oldPosition = Position;
            long oldSize = Size;

            int bytesWritten = 0;

            try
            {
                while (bytesWritten < count)
                {
                    // Loads the existing block first, so a partial write keeps the surrounding
                    // bytes of that block.
                    ReadCurrentBlock();

                    int bytesToWrite = Math.Min(Block.Length - CurrentBlockPosition, count - bytesWritten);

                    Array.Copy(data, bytesWritten, Block, CurrentBlockPosition, bytesToWrite);
                    // Marks the buffer for saving when the block changes or on Flush.
                    IsBlockDirty = true;

                    bytesWritten += bytesToWrite;
                    Position += bytesToWrite;

                    // Size only grows; overwriting bytes inside the file leaves it unchanged.
                    if (Position > Size)
                    {
                        Size = Position;
                    }
                }
            }
            catch
            {
                string message = string.Format("Restoring Position from {0} to {1}", Position, oldPosition);
                BackupRestoreStatus.Message(5, message);
                Position = oldPosition;
                Size = oldSize;
                throw;
            }

            return bytesWritten;
        }

        public void Flush()
        {
            // The block is written before the metadata, so the recorded Size never goes out before
            // the bytes it covers.
            WriteCurrentBlock();
            WriteMetaData();
        }

        public void Close()
        {
            Flush();
        }

        /// <summary>
        /// Origin codes 0, 1 and 2 mean start, current position and end; with Size 100, Seek(-10,
        /// 2) sets Position to 90 and returns 90.
        /// </summary>
        public long Seek(long offset, int origin)
        {
            const Int32 SeekBeginning = 0x0;
            const Int32 SeekCurrent = 0x1;
            const Int32 SeekEnd = 0x2;

            switch (origin)
            {
                case (SeekBeginning):
                    Position = offset;
                    break;

                case (SeekCurrent):
                    Position = Position + offset;
                    break;

                case (SeekEnd):
                    Position = Size + offset;
                    break;

                default:
                    {
                        throw new Exception("Invalid LSeek origin: " + origin);
                    }
            }

            return Position;
        }

        /// <summary>
        /// Moves the whole block folder and does not overwrite an existing destination folder.
        /// </summary>
        public static void Rename(string oldFilename, string newFilename)
        {
            IFolder oldFolder = GetContainingFolder(oldFilename);
            IFolder newFolder = GetContainingFolder(newFilename);

            bool overwriteDestination = false;
            oldFolder.Move(newFolder.FullName, overwriteDestination);
        }

        /// <summary>
        /// Deletes the block folder together with every block file and the metadata.
        /// </summary>
        public static void Remove(string filepath)
        {
            IFolder folder = GetContainingFolder(filepath);
            folder.Delete();
        }

        #region Properties

        protected Metadata MetaData { get; set; }
        protected IFile MetaDataFile { get; set; }
        protected IFolder ContainingFolder { get; set; }

        protected byte[] Block { get; set; }
        /// <summary>
        /// With 262144-byte blocks and Position 300000, the offset inside the block is 37856, the
        /// block starts at 262144 and its file name is "000000040000".
        /// </summary>
        protected long CurrentBlockStartingPosition { get { return Position - CurrentBlockPosition; } }
        /// <summary>
        /// Uses the buffer length, not the BlockSize property.
        /// </summary>
        protected int CurrentBlockPosition { get { return (int)(Position % Block.Length); } }
        protected string CurrentBlockFileName { get { return string.Format("{0:X12}", CurrentBlockStartingPosition); } }

        /// <summary>
        /// The block file whose contents are in Block; it stays null until the first
        /// ReadCurrentBlock.
        /// </summary>
        protected IFile CurrentFile { get; set; }
        protected bool IsBlockDirty { get; set; }

        #endregion

        /// <summary>
        /// "data.bin" gives ".data.bin".
        /// </summary>
        protected static string GetFolderName(IFile file)
        {
            return "." + file.Name;
        }

        protected static string GetContainingFolderName(string filename)
        {
            IFile file = GetFile(filename);
            return GetFolderName(file);
        }

        protected static IFile GetFile(string filename)
        {
            // The session is looked up by the full file name, so the path decides which store is
            // used.
            ISession session = SessionCache.Instance.GetSession(filename);
            return session.Folder.File(filename);
        }

        protected static IFolder GetContainingFolder(string filename)
        {
            IFile file = GetFile(filename);
            string folderName = GetFolderName(file);
            return file.Parent.Folder(folderName);
        }

        protected void ReadMetaData()
        {
            // Reads the whole file into a buffer of the stream's size and deserializes it as JSON;
            // IsDirty is not serialized, so a loaded object starts clean.
            if (MetaDataFile.Exists)
            {
                byte[] bytes;

                using (IStream stream = MetaDataFile.OpenRead())
                {
                    bytes = new byte[stream.Size];
                    stream.Read(bytes, bytes.Length);
                }

                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Metadata));

                using (MemoryStream memoryStream = new MemoryStream(bytes))
                {
                    memoryStream.Position = 0;
                    MetaData = serializer.ReadObject(memoryStream) as Metadata;
                }

                // A stored BlockSize of zero is replaced with 256 KiB and marked dirty, so the
                // corrected value is saved on the next Flush.
                if (BlockSize == 0)
                {
                    BlockSize = 256 * 1024;
                    MetaData.IsDirty = true;
                }
            }
            else
            {
                // A missing metadata file means a new, empty file with Size 0.
                MetaData = new Metadata();
                BlockSize = 256 * 1024;
                MetaData.IsDirty = true;
            }
        }

        protected void WriteMetaData()
        {
            // Nothing is written unless Size or BlockSize has changed since the last save or load.
            if (MetaData.IsDirty)
            {
                // The serialized JSON is copied into a fixed 4 KiB buffer before being written
                // out.
                byte[] bytes = new byte[4 * 1024];
                int length = 0;

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Metadata));

                    serializer.WriteObject(memoryStream, MetaData);

                    length = (int)memoryStream.Length;

                    memoryStream.Position = 0;
                    memoryStream.Read(bytes, 0, length);
                }

                IFile metaFile = null;

                try
                {
                    //
                    // Write the metadata out to a temporary file and rename it when done.
                    // This is so we don't end up with a corrupt file should something go wrong while writing.
                    //
                    var metaFileName = MetaDataFile.FullName + ".temp";
                    metaFile = ContainingFolder.File(metaFileName);

                    using (IStream stream = metaFile.OpenWrite(true))
                    {
                        stream.Write(bytes, length);
                        stream.FinishWrite();
                    }

                    bool overwriteDestination = true;
                    // The move overwrites the current metadata.json.
                    metaFile.Move(MetaDataFile.FullName, overwriteDestination);

                    // Cleared only after the move succeeds, so a failed write leaves the metadata
                    // dirty for the next Flush.
                    MetaData.IsDirty = false;
                }
                finally
                {
                    // Errors while removing the temporary file are ignored, so an exception from
                    // the write above is the one that propagates.
                    try
                    {
                        if (metaFile != null)
                        {
                            metaFile.Delete();
                            metaFile.Dispose();
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Only Size and BlockSize are stored in metadata.json; IsDirty stays in memory.
        /// </summary>
        [DataContract]
        public class Metadata
        {
            [DataMember]
            public long Size { get; set; }

            [DataMember]
            public int BlockSize { get; set; }

            public bool IsDirty { get; set; }
        }

        protected void ReadCurrentBlock()
        {
            if (CurrentFile != null)
            {
                // The same block is already in the buffer, so it is kept as is, unsaved changes
                // included.
                if (CurrentFile.Name == CurrentBlockFileName)
                {
                    return;
                }

                // Saves the previous block, if dirty, before the buffer is reused.
                WriteCurrentBlock();
            }

            CurrentFile = ContainingFolder.File(CurrentBlockFileName);

            if (CurrentFile.Exists)
            {
                using (IStream stream = CurrentFile.OpenRead())
                {
                    // Reads a full buffer length from the block file.
                    stream.Read(Block, Block.Length);
                }
            }
            else
            {
                // A block not written yet holds zeros, not the bytes of the block read before.
                Array.Clear(Block, 0, Block.Length);
            }
        }

        /// <summary>
        /// Always writes the full buffer, even for the last block; the stored Size gives the real
        /// file length.
        /// </summary>
        public void WriteCurrentBlock()
        {
            if (IsBlockDirty)
            {
                string tempFilename = CurrentFile.FullName + ".temp";
                IFile tempFile = ContainingFolder.File(tempFilename);

                using (IStream stream = tempFile.OpenWrite(true))
                {
                    stream.Write(Block, Block.Length);
                    stream.FinishWrite();
                }
                bool overwriteDestination = true;
                // The temporary file is moved over the block file, so the old block stays whole
                // until the new one is fully written.
                tempFile.Move(CurrentFile.FullName, overwriteDestination);
                IsBlockDirty = false;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// The finalizer path skips Close, so only Flush, Close or an explicit Dispose saves
        /// pending data.
        /// </summary>
        ~BreakupFile()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected bool IsDisposed { get; set; }

        protected void Dispose(bool isDisposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!IsDisposed)
            {
                if (isDisposing)
                {
                    Close();
                }
                IsDisposed = true;
            }
        }

        #endregion
    }
}
