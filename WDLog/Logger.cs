using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace WDLog
{
    /// <summary>
    /// Appends timestamped lines to &lt;ApplicationData&gt;\&lt;AppName&gt;\&lt;LogFileName&gt;. When a line would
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
                        var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                        stream.Seek(0, SeekOrigin.End);
                        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    }
                    if (_writer.BaseStream.Length + Encoding.UTF8.GetByteCount(line) > _maxBytes)
                    {
                        _writer.BaseStream.SetLength(0);
                    }
                    _writer.Write(line);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
