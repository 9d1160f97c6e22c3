/*
 * Presents Dropbox as a cloud device in the plugin's device list. A factory exported through MEF,
 * with VID, PID and Model metadata, builds DropboxViewModel. The view model fixes its unique ID
 * and transport-root pattern in its constructor and creates a DropboxSignInViewModel that uses
 * that ID as its session identifier. Display properties return constant strings and pack URIs,
 * collection and command getters return null, and ordering, equality and hashing use
 * DeviceUniqueID alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Input;
using Dropbox;
using MVVM;
using ObsaVio.DevicePlugin;

namespace Dropbox
{
    public class DropboxViewModel : ObservableObject, ICloudDeviceViewModel, IDeviceViewModel, IComparable<IDeviceViewModel>, IEquatable<IDeviceViewModel>
    {
        #region Construction

        public DropboxViewModel(IDeviceModel model)
        {
            this.IsEnabled = true;
            // Stored as given; the factory below always passes a new DropboxDeviceModel.
            this.DeviceModel = model;
            // The C# escape leaves one trailing backslash, giving Dropbox:username\, which has the
            // same form that the pattern below matches as a transport root.
            this.DeviceUniqueID = "Dropbox:username\\";
            // Case-insensitive; matches "dropbox:" at the start, then the shortest run of at least
            // one character up to and including the first slash or backslash. For example, for
            // "Dropbox:username\Photos\a.jpg" it matches "Dropbox:username\".
            this.TransportRootExpression = @"(?i)(^dropbox:.+?[\\/]{1})";
            // The sign-in view model receives this ID as its identifier, which InitSession passes
            // on to SessionFactory.GetSession2.
            this.SignInViewModel = new DropboxSignInViewModel(this.DeviceUniqueID);
        }

        public ISignInViewModel SignInViewModel { get; private set; }

        public string TransportRootExpression { get; private set; }

        #endregion
        #region IDeviceViewModel Members

        public string FriendlyName { get;set; }

        public string SerialNumber { get; private set; }

        public string DeviceUniqueID { get; private set; }

        public bool IsLocked { get; set; }

        public ulong Capacity { get; private set; }

        public bool IsEnabled { get; set; }

        public bool IsSelected { get; set; }

        public IDeviceModel DeviceModel { get; set; }

        public IAppDataModel AppDataModel { get; set; }

        #endregion

        #region IViewModel Members

        public string DeviceName
        {
            get
            {
                // Constant string, also returned by DeviceNameLine1, while DeviceNameLine2 returns
                // null.
                return "GENERIC_DEVICE_DROPBOX";
            }
        }

        public string DeviceNameLine1
        {
            get
            {
                return this.DeviceName;
            }
        }

        public string DeviceNameLine2
        {
            get
            {
                return null;
            }
        }

        public Uri DeviceImageFrontFacing
        {
            get
            {
                // Each get builds a new pack URI to an image resource inside the Dropbox assembly;
                // the two image properties below work the same way.
                return new Uri("pack://application:,,,/Dropbox;component/Resources/dropbox_144x144.png", UriKind.Absolute);
            }
        }

        /// <summary>
        /// Gets the URl to the path to the normal-sized device image.
        /// </summary>
        public Uri DeviceImage
        {
            get
            {
                return new Uri("pack://application:,,,/Dropbox;component/Resources/dropbox.png", UriKind.Absolute);
            }
        }

        /// <summary>
        /// Gets the URL to the path to the selected device image.
        /// </summary>
        public Uri SelectedDeviceImage
        {
            get
            {
                return new Uri("pack://application:,,,/Dropbox;component/Resources/dropbox_Selected.png", UriKind.Absolute);
            }
        }

        #endregion

        #region ISpecVersionedDeviceViewModel Members

        public IEnumerable<IFileSystemViewModel> FileSystems
        {
            // This getter and the capability getters below return null rather than an empty
            // sequence, so callers must check for null before enumerating.
            get { return null; }
        }

        public IFileSystemViewModel SelectedFileSystem { get; set; }

        public IEnumerable<IDeviceCapability> Capabilities
        {
            get { return null; }
        }

        public IDeviceCapability SelectedCapability { get; set; }

        public IEnumerable<IDeviceCapability> SecurityCapabilities
        {
            get { return null; }
        }

        public IDeviceCapability SelectedSecurityCapability { get; set; }

        public IEnumerable<IDeviceCapability> UtilityCapabilities
        {
            get { return null; }
        }

        public IDeviceCapability SelectedUtilityCapability { get; set; }

        /// <summary>
        /// Refreshes the device badges
        /// </summary>
        public void RefreshBadges()
        {
           
           
        }

        public void RefreshFileSystems()
        {
            
           
        }

        /// <summary>
        /// Update view model depending on device state
        /// </summary>
        public void UpdateViewModel()
        {
            
           
        }

        #endregion

        #region ICommandViewModel Members

        public ICommand EjectCommand
        {
            // Both command getters return null, so a binding to them receives no command.
            get { return null; }
        }

        public ICommand SelectCommand
        {
            get { return null; }
        }

        #endregion

        #region IComparable<IDeviceViewModel> Members

        public virtual int CompareTo(IDeviceViewModel b)
        {
            // Null sorts first; otherwise the IDs compare as strings, and since every instance
            // holds Dropbox:username\, two instances compare as 0.
            if (ReferenceEquals(b, null)) return 1;
            else return (DeviceUniqueID.CompareTo(b.DeviceUniqueID));
        }

        #region IEquatable<IDeviceViewModel> Members

        public virtual bool Equals(IDeviceViewModel other)
        {
            if (ReferenceEquals(other, null)) return false;

            // Equal whenever the IDs match, which holds for any two DropboxViewModel instances.
            // GetHashCode hashes the same field to stay consistent with this.
            return DeviceUniqueID.Equals(other.DeviceUniqueID);
        }

        #endregion

        #endregion

        #region Internal Methods

        /// <summary>
        /// Returns the HashCode
        /// </summary>
        /// <returns>
        /// Returns the integer value hashcode
        /// </returns>
        public override int GetHashCode()
        {
            return this.DeviceUniqueID.GetHashCode();
        }

        #endregion
    }

    /// <summary>
    /// Exported for MEF discovery; the VID, PID and Model values match the VendorID, ProductID and
    /// ModelNumber of DropboxDeviceModel.
    /// </summary>
    [Export("DeviceViewModelFactory", typeof(IDeviceViewModelFactory))]
    [ExportMetadata("VID", "Dropbox")]
    [ExportMetadata("PID", "Dropbox")]
    [ExportMetadata("Model", "Dropbox")]
    [ExportMetadata("Profeature", true)]
    [ExportMetadata("CloudService", true)]
    [ExportMetadata("ChineseLocale", null)]
    public class DropboxViewModelFactory : IDeviceViewModelFactory
    {
        public IDeviceViewModel CreateDeviceViewModel(IDeviceModel model)
        {
            // Each call returns a new view model around a new DropboxDeviceModel.
            return new DropboxViewModel(new DropboxDeviceModel());
        }
    }
}
