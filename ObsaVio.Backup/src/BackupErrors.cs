using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace ObsaVio.Backup
{
    public interface IBackupErrors : IDisposable
    {
        void Write(BackupError error);
        IEnumerable<BackupError> Errors { get; }
    }

    /// <summary>
    /// A file that could not be backed up: its name, size and the engine's error code.
    /// </summary>
    [Serializable]
    [DataContract]
    public class BackupError
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "size")]
        public long Size { get; set; }
    }

    /// <summary>
    /// A plan's errors file, one JSON record a line, for the running or last backup. Opened to write, the file
    /// starts anew and each record is appended as it comes; opened to read, every record is loaded in the
    /// constructor, so the file may go as soon as it returns.
    /// </summary>
    public class BackupErrors : IBackupErrors
    {
        readonly List<BackupError> errors = new List<BackupError>();
        readonly StreamWriter writer;

        public BackupErrors(string path, bool readOnly)
        {
            if (!readOnly)
                writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            else if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                    if (line.Length > 0)
                        errors.Add(BackupPlanService.GetObjectJson<BackupError>(new MemoryStream(Encoding.UTF8.GetBytes(line))));
            }
        }

        public IEnumerable<BackupError> Errors { get { return errors; } }

        public void Write(BackupError error)
        {
            MemoryStream json = new MemoryStream();
            BackupPlanService.SetObjectJson(json, error);
            // The engine reports errors from more than one thread.
            lock (writer)
                writer.WriteLine(Encoding.UTF8.GetString(json.ToArray()));
        }

        public void Dispose()
        {
            if (writer != null)
                writer.Dispose();
        }
    }
}
