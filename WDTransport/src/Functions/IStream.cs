/*
 * Declares a disposable byte stream with count-based sync and async reads and writes. It can also
 * copy from another IStream with progress notification, and offers FinishWrite, Size and Seek.
 */
namespace WDTransport.Functions
{
    using System;

    public interface IStream : IDisposable
    {
        int Read(byte[] array, int count);

        System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int count);

        System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int count, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Both notify and lastModified default to null, so callers may leave out progress
        /// reporting and the timestamp.
        /// </summary>
        void Write(IStream inputStream, System.Threading.CancellationToken cancellationToken, CopyProgressDelegate<ulong, ulong> notify = null, DateTime? lastModified = null);

        int Write(byte[] array, int count, DateTime? lastModified = null);

        System.Threading.Tasks.Task<int> WriteAsync(byte[] buffer, int count, DateTime? lastModified = null);

        System.Threading.Tasks.Task<int> WriteAsync(byte[] buffer, int count, System.Threading.CancellationToken cancellationToken, DateTime? lastModified = null);

        void FinishWrite();

        ulong Size { get; }

        /// <summary>
        /// When origin is omitted it defaults to 0.
        /// </summary>
        ulong Seek(ulong offset, uint origin = 0);
    }
}
