using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace ObsaVio.DevicePlugin
{
    /// <summary>
    /// What a device plug-in shows for one device; view models are ordered and compared by
    /// DeviceUniqueID.
    /// </summary>
    public interface IDeviceViewModel : IComparable<IDeviceViewModel>, IEquatable<IDeviceViewModel>
    {
        string FriendlyName { get; set; }

        string SerialNumber { get; }

        string DeviceUniqueID { get; }

        bool IsLocked { get; set; }

        ulong Capacity { get; }

        bool IsEnabled { get; set; }

        bool IsSelected { get; set; }

        IDeviceModel DeviceModel { get; set; }

        IAppDataModel AppDataModel { get; set; }

        string DeviceName { get; }

        string DeviceNameLine1 { get; }

        string DeviceNameLine2 { get; }

        Uri DeviceImageFrontFacing { get; }

        Uri DeviceImage { get; }

        Uri SelectedDeviceImage { get; }

        IEnumerable<IFileSystemViewModel> FileSystems { get; }

        IFileSystemViewModel SelectedFileSystem { get; set; }

        IEnumerable<IDeviceCapability> Capabilities { get; }

        IDeviceCapability SelectedCapability { get; set; }

        IEnumerable<IDeviceCapability> SecurityCapabilities { get; }

        IDeviceCapability SelectedSecurityCapability { get; set; }

        IEnumerable<IDeviceCapability> UtilityCapabilities { get; }

        IDeviceCapability SelectedUtilityCapability { get; set; }

        void RefreshBadges();

        void RefreshFileSystems();

        void UpdateViewModel();

        ICommand EjectCommand { get; }

        ICommand SelectCommand { get; }
    }

    /// <summary>
    /// A cloud service shown as a device: it signs in first, and its transport paths match
    /// TransportRootExpression.
    /// </summary>
    public interface ICloudDeviceViewModel : IDeviceViewModel
    {
        ISignInViewModel SignInViewModel { get; }

        string TransportRootExpression { get; }
    }

    /// <summary>
    /// The sign-in dialog of a cloud device; the host starts it with InitSession.
    /// </summary>
    public interface ISignInViewModel
    {
        string CredentialsPath { get; set; }

        Action OkayAction { get; set; }

        Action CancelAction { get; set; }

        bool NextEnabled { get; set; }

        void InitSession(string transportPluginPath, bool signedIn = false);
    }

    /// <summary>
    /// Exported by a device plug-in under the contract "DeviceViewModelFactory", with the metadata
    /// that PluginManager matches (VID and PID, UDN or OrionModelNumber, ModelName).
    /// </summary>
    public interface IDeviceViewModelFactory
    {
        IDeviceViewModel CreateDeviceViewModel(IDeviceModel model);
    }

    public interface IFileSystemViewModel
    {
    }

    public interface IDeviceCapability
    {
    }

    public interface IAppDataModel
    {
    }
}
