/*
 * Describes where a backup is written, by device, path, root store and display path, with a
 * generated ID and an optional Regex stored as its pattern text.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace ObsaVio.Backup
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(DeviceInfo))]
    public class BackupTarget : IBackupTarget
    {
        public BackupTarget()
        {
            // Same ID scheme as a source: a new GUID stripped of dashes, giving 32 hex characters.
            this.ID = Regex.Replace(Guid.NewGuid().ToString(), @"\W|_", "");
        }

        [DataMember(Name = "targetID")]
        public string ID
        {
            get;
            set;
        }

        public Regex TransportRootExpression { get; set; }

        /// <summary>
        /// The Regex is serialized as its pattern. An empty pattern reads back as null, and
        /// anything else is rebuilt with RegexOptions.Compiled only.
        /// </summary>
        [DataMember(Name = "transportRootExpression")]
        private string RootExpression
        {
            get
            {
                return TransportRootExpression == null ? null : TransportRootExpression.ToString();
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    TransportRootExpression = null;
                else
                    TransportRootExpression = new Regex(value, RegexOptions.Compiled);
            }
        }

        [DataMember(Name = "deviceInfo")]
        public IDeviceInfo DeviceInfo { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "rootStore")]
        public string RootStore { get; set; }


        [DataMember(Name = "displayPath")]
        public string DisplayPath { get; set; }
    }        
}
