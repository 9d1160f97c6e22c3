using System;
using System.IO;
using System.Net;

using WDTransport.Functions;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// Reads a file in ranges at a tracked offset; what is written is kept in memory and uploaded
    /// whole by FinishWrite.
    /// </summary>
    public class DropboxFileStream : BaseFileStream
    {
        private ulong Offset;
        private readonly MemoryStream _written = new MemoryStream();

        internal DropboxFileStream(DropboxFile file)
        {
            File = file;
        }

        internal DropboxFile File { get; private set; }

        /// <summary>
        /// The file's size on the server.
        /// </summary>
        public override ulong Size
        {
            get { return File.Size; }
        }

        /// <summary>
        /// origin 0, 1 and 2: from the start, the offset and the end.
        /// </summary>
        public override ulong Seek(ulong offset, uint origin = 0)
        {
            switch (origin)
            {
                case 0:
                    Offset = offset;
                    break;
                case 1:
                    Offset += offset;
                    break;
                case 2:
                    Offset = Size + offset;
                    break;
            }
            return Offset;
        }

        /// <summary>
        /// Up to count bytes from the offset, fewer at the end of the file (0 past it).
        /// </summary>
        public override int Read(byte[] array, int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            var session = File.DropboxSession;
            var request = session.Http.GetRequest(session, session.GetUrl(session.ContentUrl, "files", File.FullName), "GET");
            request.AddRange((long)Offset, (long)Offset + count - 1);

            int read = 0;
            using (Stream stream = session.Http.GetResponseStream(request, new[] { HttpStatusCode.RequestedRangeNotSatisfiable }))
            {
                int n;
                while (stream != null && read < count && (n = stream.Read(array, read, count - read)) > 0)
                {
                    read += n;
                }
            }
            Offset += (ulong)read;
            return read;
        }

        /// <summary>
        /// Writes at the offset into what FinishWrite uploads; the server keeps its own times.
        /// </summary>
        public override int Write(byte[] array, int count, DateTime? lastModified = null)
        {
            _written.Position = (long)Offset;
            _written.Write(array, 0, count);
            Offset += (ulong)count;
            return count;
        }

        /// <summary>
        /// Uploads what was written (nothing makes an empty file) in place of the file.
        /// </summary>
        public override void FinishWrite()
        {
            var session = File.DropboxSession;
            var request = session.Http.GetRequest(session, session.GetUrl(session.ContentUrl, "files_put", File.FullName), "PUT");
            request.ContentLength = _written.Length;
            using (Stream body = request.GetRequestStream())
            {
                _written.WriteTo(body);
            }
            File.Metadata = (DropboxMetadata)session.Http.GetResponseJsonObject(request, typeof(DropboxMetadata));
        }

        protected override void Dispose(bool isDisposing)
        {
            _written.Dispose();
        }
    }
}
