using System;
using System.Threading;
using System.Threading.Tasks;

namespace WDTransport.Functions
{
    /// <summary>
    /// Base of a transport's file stream; it copies from another stream in CopyBufferSize pieces.
    /// </summary>
    public abstract class BaseFileStream : IStream
    {
        protected BaseFileStream()
        {
        }

        public abstract ulong Size { get; }

        public virtual int CopyBufferSize
        {
            get { return 1024 * 1024; }
        }

        public abstract ulong Seek(ulong offset, uint origin = 0);

        public abstract int Read(byte[] array, int count);

        public abstract int Write(byte[] array, int count, DateTime? lastModified = null);

        /// <summary>
        /// Commits what was written; the last call on a stream that was written to.
        /// </summary>
        public abstract void FinishWrite();

        public Task<int> ReadAsync(byte[] buffer, int count)
        {
            return ReadAsync(buffer, count, CancellationToken.None);
        }

        public virtual Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => Read(buffer, count), cancellationToken);
        }

        public Task<int> WriteAsync(byte[] buffer, int count, DateTime? lastModified = null)
        {
            return WriteAsync(buffer, count, CancellationToken.None, lastModified);
        }

        public virtual Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null)
        {
            return Task.Factory.StartNew(() => Write(buffer, count, lastModified), cancellationToken);
        }

        /// <summary>
        /// Reads inputStream to its end into this stream, reporting the bytes copied against the
        /// input's size after each piece, then finishes the write. A cancelled token throws
        /// OperationCanceledException between pieces.
        /// </summary>
        public void Write(IStream inputStream, CancellationToken cancellationToken, CopyProgressDelegate<ulong, ulong> notify = null, DateTime? lastModified = null)
        {
            var buffer = new byte[CopyBufferSize];
            ulong total = inputStream.Size;
            ulong copied = 0;
            int read;
            while ((read = inputStream.Read(buffer, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Write(buffer, read, lastModified);
                copied += (ulong)read;
                if (notify != null)
                {
                    notify(copied, total);
                }
            }
            FinishWrite();
        }

        protected abstract void Dispose(bool isDisposing);

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
