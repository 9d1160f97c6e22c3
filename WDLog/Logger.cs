using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading;

namespace WDLog
{
    /// <summary>
    /// Appends timestamped lines to &lt;ApplicationData&gt;\&lt;AppName&gt;\&lt;LogFileName&gt;, each at the end
    /// the file has when it is written, so several processes may write one file. When a line would
    /// take the file past LogFileMaxSize MB, the file starts anew. One instance may be shared by
    /// several threads; a failure to write is dropped, never thrown.
    /// </summary>
    public class Logger
    {
        private readonly object _syncRoot = new object();
        private readonly long _maxBytes;
        private readonly string _path;
        private StreamWriter _writer;

        public Logger(NameValueCollection settings)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), settings["AppName"] ?? string.Empty);
            _path = Path.Combine(folder, settings["LogFileName"] ?? "log.txt");
            int maxSize;
            _maxBytes = (int.TryParse(settings["LogFileMaxSize"], out maxSize) && maxSize > 0 ? maxSize : 16) * 1024L * 1024L;
        }

        public void Log(string message, string location)
        {
            Write("INFO", message, location, null);
        }

        public void Log(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
        {
            Write("INFO", message, location, exception);
        }

        public void LogError(string message, string location)
        {
            Write("ERROR", message, location, null);
        }

        public void LogError(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
        {
            Write("ERROR", message, location, exception);
        }

        public void FlushLog()
        {
            lock (_syncRoot)
            {
                try
                {
                    if (_writer != null)
                        _writer.Flush();
                }
                catch (IOException) { }
            }
        }

        private void Write(string level, string message, string location, Exception exception)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}", DateTime.Now, level, location, message,
                exception == null ? string.Empty : " " + exception) + Environment.NewLine;
            lock (_syncRoot)
            {
                try
                {
                    if (_writer == null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_path));
                        _writer = new StreamWriter(new FileStream(_path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                    }
                    // Other processes may write the file too: while this one holds the lock on its
                    // first byte, they wait.
                    var stream = (FileStream)_writer.BaseStream;
                    Lock(stream);
                    try
                    {
                        if (stream.Length + Encoding.UTF8.GetByteCount(line) > _maxBytes)
                        {
                            stream.SetLength(0);
                        }
                        stream.Seek(0, SeekOrigin.End);
                        _writer.Write(line);
                    }
                    finally
                    {
                        stream.Unlock(0, 1);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Takes the lock on the file's first byte, waiting up to a second for another process to
        /// let it go.
        /// </summary>
        private static void Lock(FileStream stream)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    stream.Lock(0, 1);
                    return;
                }
                catch (IOException)
                {
                    if (attempt == 1000)
                        throw;
                    Thread.Sleep(1);
                }
            }
        }
    }
}
