/*
 * Holds user-level backup settings: a remote server name, a pause flag, restore preferences and
 * two flags for transition notices. The two string properties fall back to built-in defaults when
 * their backing field is null or empty. Readers therefore always get a usable value, while the
 * fields still show whether the user set one.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.ServiceModel;
using WDLog;

namespace ObsaVio.Backup
{
    public class BackupSettings : IBackupSettings
    {
        public BackupSettings()
        {
            // False is already the default for a bool; setting it here makes a new settings object
            // start unpaused explicitly.
            this.IsPaused = false;
        }

        #region IBackupSettings Members

        [DataMember(Name = "WD2goServer")]
        public string WD2goServer
        {
            // A null or empty stored value yields the fixed default host, so assigning an empty
            // string brings the default back.
            get
            {
                //if we have a non-empty string then return it,
                //if empty then return the default string
                if (!string.IsNullOrEmpty(_wd2goServer))
                    return _wd2goServer;
                else
                    return "www.remote-share.example";
            }
            set
            {
                _wd2goServer = value;
            }
        }

        /// <summary>
        /// Stored as "IsPaused": the class has no [DataContract], so the serializer keeps the
        /// property names and not the data member names such as "planID".
        /// </summary>
        [DataMember(Name="planID")]
        public bool IsPaused { get; set; }

        /// <summary>
        /// Nullable, so "not yet chosen" stays distinct from an explicit no.
        /// </summary>
        [DataMember(Name="restoreToOriginalLocation")]
        public bool? RestoreToOriginalLocation { get; set; }

        [DataMember(Name="restoreLocation")]
        public string RestoreLocation
        {
            // With no stored location, the default is a Restore subfolder of the user's Personal
            // folder, with a trailing backslash, such as C:\Users\name\Documents\Restore\.
            get
            {
                if (!string.IsNullOrEmpty(_restoreLocation))
                    return _restoreLocation;
                else
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Restore\\");
            }
            set
            {
                _restoreLocation = value;
            }
        }

        /// <summary>
        /// True exactly while no custom location is stored, that is, when RestoreLocation is
        /// returning the computed default.
        /// </summary>
        public bool IsDefaultRestoreLocation
        {
            get
            {
                return string.IsNullOrEmpty(_restoreLocation);
            }
        }

        [DataMember(Name="doNotShowSmartWareBackupTransition")]
        public bool DoNotShowSmartWareBackupTransition { get; set; }

        [DataMember(Name="doNotShowSmartWareRestoreTransition")]
        public bool DoNotShowSmartWareRestoreTransition { get; set; }

        #endregion


        #region fields and helpers
        protected string _wd2goServer;
        protected string _restoreLocation;
        #endregion
    }
}
