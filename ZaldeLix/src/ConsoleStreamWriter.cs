/*
 * Text writer that passes each WriteLine(string) call to the given delegate, with null as its
 * second argument; Program installs instances as console output and error so console lines reach
 * the log.
 */
using System;
using System.IO;
using System.Text;

namespace ObsaVio.Backup
{
    class ConsoleStreamWriter : TextWriter
    {
        private System.Action<string, string> Log { get; set; }
        #region Construction

        public ConsoleStreamWriter(System.Action<string, string> log)
        {
            this.Log = log;
        }
        #endregion

        #region Overridden methods and properties
        public override void WriteLine(string value)
        {
            this.Log(value, null);
        }
        public override Encoding Encoding { get { return Encoding.UTF8; } }
        #endregion
    }
}
