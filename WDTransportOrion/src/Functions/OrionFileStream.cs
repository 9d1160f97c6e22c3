using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WDOrionAPI;

using WDTransport.Functions;

namespace WDTransportOrion.Functions
{
    /// <summary>
    /// Stream over one device file that reads and writes ranges at a tracked offset, with no local
    /// buffering.
    /// </summary>
    public class OrionFileStream : BaseFileStream
    {
        /// <summary>
        /// Byte position for the next GetRange or PutRange; shared by reads and writes.
        /// </summary>
        private long Offset;

        /// <summary>
        /// Initializes a new IStream instance that reads and writes to a file.
        /// </summary>
        public OrionFileStream(IFile file) : base()
        {
            File = file;
        }

        /// <summary>
        /// Gets a value indicating the size of this stream in bytes,
        /// Always returns the size of the file.
        /// </summary>
        public override ulong Size
        {
            get
            {
                return File.Size;
            }
        }

        /// <summary>
        /// Seeks a cursor
        /// </summary>
        /// <param name="offset">offset from origin</param>
        /// <param name="origin">
        /// <para>0: start / begin</para>
        /// <para>1: current</para>
        /// <para>2: end</para>
        /// </param>
        /// <returns>new offset</returns>
        public override ulong Seek(ulong offset, uint origin = 0)
        {
            // Any origin other than 0, 1 or 2 leaves the offset unchanged; the offset is unsigned,
            // so seeking backwards is not possible.
            switch (origin)
            {
                case 0:
                    Offset = (long)offset;
                    break;

                case 1:
                    Offset += (long)offset;
                    break;

                case 2:
                    // Seeking from the end reads File.Size, which may query the device when the
                    // size is not yet known.
                    Offset = (long)Size + (long)offset;
                    break;
            }
            return (ulong)Offset;
        }

        /// <summary>
        /// Copy buffer size.
        /// Cap for IPv4 file transfers.
        /// </summary>
        public override int CopyBufferSize
        {
            get
            {
                // Hosts named by DNS get 4 MB copy chunks; hosts given by IP address get 50 MB
                // chunks.
                if (OrionFile.OrionSession.Url.HostNameType == UriHostNameType.Dns)
                {
                    // fqdn hostname
                    return 4 * 1024 * 1024;
                }
                // static ip
                return 50 * 1024 * 1024;
            }
        }

        /// <summary>
        /// Reads a sequence of bytes.
        /// </summary>
        /// <param name="buffer">
        /// An array of bytes. When this method returns, the buffer contains
        /// the specified byte array with the values between offset and (offset + count - 1) replaced
        /// by the bytes read from the current source.
        /// </param>
        /// <param name="count">The maximum number of bytes to be read.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Asynchronous task.</returns>
        public override Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                return Read(buffer, count);
            },
            cancellationToken);
        }

        /// <summary>
        /// Asynchronously writes a sequence of bytes.
        /// </summary>
        /// <param name="buffer">
        /// An array of bytes. This method copies count bytes
        /// from buffer to the current stream.
        /// </param>
        /// <param name="count">The number of bytes to be written to the current stream.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="lastModified">DateTime to set for last modified.</param>
        /// <returns>Asynchronous task.</returns>
        public override Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null)
        {
            return Task.Factory.StartNew(() =>
            {
                return Write(buffer, count, lastModified);
            },
            cancellationToken);
        }

        /// <summary>
        /// Writes a sequence of bytes.
        /// </summary>
        /// <param name="array">
        /// An array of bytes. This method copies count bytes
        /// from buffer to the current stream.
        /// </param>
        /// <param name="count">The number of bytes to be written to the current stream.</param>
        /// <param name="lastModified">DateTime to set for last modified.</param>
        /// <returns>The number of bytes that written.</returns>
        public override int Write(byte[] array, int count, DateTime? lastModified = null)
        {
            // 0 is sent as the time when no last modified time is given.
            uint posixTime = 0; // unknown
            if (lastModified != null && lastModified.HasValue)
            {
                PosixDateTime time = new PosixDateTime((DateTime)lastModified);
                posixTime = time.PosixTime;
            }

            // The range is written at the current offset before the offset moves, so a PutRange
            // that throws leaves the offset and size unchanged.
            OrionFile.OrionSession.Orion.PutRange(OrionFile.FullName, this.Offset, array, count, posixTime, OrionFile.OrionSession.Metrics);
            Offset += count;

            // The size only grows, so rewriting earlier bytes does not shrink the known file size;
            // for example writing 100 bytes at offset 0 of a 500 byte file keeps it at 500.
            if (Offset > (long)OrionFile.InternalSize)
            {
                File.Size = (ulong)Offset;
            }

            HasBeenWrittenTo = true;
            return count;
        }

        /// <summary>
        /// Commit last write buffer, all transports need to be given opportunity to
        /// flag last buffer transfer, otherwise some incomplete writes occur.
        /// </summary>
        public override void FinishWrite()
        {
            // A stream that was never written sends one empty write, so an empty source still
            // creates the file on the device.
            if (!HasBeenWrittenTo)
            {
                var buffer = new byte[0];
                Write(buffer, 0);
            }
        }

        /// <summary>
        /// Nothing is held open, since each read and write is its own device call.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
        }



        #region OrionFileStream Public API

        internal IFile File
        {
            get;
            set;
        }

        protected OrionFile OrionFile
        {
            get
            {
                return File as OrionFile;
            }
        }

        protected bool HasBeenWrittenTo
        {
            get;
            set;
        }

        public override int Read(byte[] buffer, int count)
        {
            // The offset moves by the bytes actually read, which can be fewer than count near the
            // end of the file.
            int read = (int)OrionFile.OrionSession.Orion.GetRange(OrionFile.FullName, Offset, buffer, count, OrionFile.OrionSession.Metrics);
            Offset += read;
            return read;
        }

        #endregion
    }
}
