using System;
using System.IO;

using WDTransport.Functions;

namespace WDTransportLocal.Functions
{
    /// <summary>
    /// A stream over one local file.
    /// </summary>
    public class LocalFileStream : BaseFileStream
    {
        private readonly FileStream _stream;
        private DateTime? _lastModified;

        public LocalFileStream(FileStream stream)
        {
            _stream = stream;
        }

        public override ulong Size
        {
            get { return (ulong)_stream.Length; }
        }

        /// <summary>
        /// origin 0, 1 and 2 are the start, the current position and the end.
        /// </summary>
        public override ulong Seek(ulong offset, uint origin = 0)
        {
            return (ulong)_stream.Seek((long)offset, (SeekOrigin)origin);
        }

        /// <summary>
        /// Reads until count bytes are in the array or the file ends.
        /// </summary>
        public override int Read(byte[] array, int count)
        {
            int total = 0;
            int read;
            while (total < count && (read = _stream.Read(array, total, count - total)) > 0)
            {
                total += read;
            }
            return total;
        }

        /// <summary>
        /// A lastModified given becomes the file's write time when the write is finished.
        /// </summary>
        public override int Write(byte[] array, int count, DateTime? lastModified = null)
        {
            _stream.Write(array, 0, count);
            if (lastModified != null)
            {
                _lastModified = lastModified;
            }
            return count;
        }

        public override void FinishWrite()
        {
            _stream.Flush();
            if (_lastModified != null)
            {
                File.SetLastWriteTimeUtc(_stream.Name, _lastModified.Value);
            }
        }

        protected override void Dispose(bool isDisposing)
        {
            _stream.Dispose();
        }
    }
}
