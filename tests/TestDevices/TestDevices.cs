using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows.Input;
using ObsaVio.DevicePlugin;

namespace TestDevices
{
    /// <summary>
    /// All three factories are exported under one contract name and are told apart only by their
    /// metadata; this one carries a VID and a PID.
    /// </summary>
    [Export("DeviceViewModelFactory", typeof(IDeviceViewModelFactory))]
    [ExportMetadata("VID", "1058")]
    [ExportMetadata("PID", "0820")]
    public class DriveFactory : IDeviceViewModelFactory
    {
        public IDeviceViewModel CreateDeviceViewModel(IDeviceModel model) { return new ViewModel("drive", model); }
    }

    /// <summary>
    /// This one carries a UDN, a model number and a type.
    /// </summary>
    [Export("DeviceViewModelFactory", typeof(IDeviceViewModelFactory))]
    [ExportMetadata("UDN", "urn:schemas-upnp-org:device:Basic:1")]
    [ExportMetadata("OrionModelNumber", "nsc2")]
    [ExportMetadata("Type", "NSCloud2")]
    public class StorageFactory : IDeviceViewModelFactory
    {
        public IDeviceViewModel CreateDeviceViewModel(IDeviceModel model) { return new ViewModel("storage", model); }
    }

    /// <summary>
    /// This one carries only a model name.
    /// </summary>
    [Export("DeviceViewModelFactory", typeof(IDeviceViewModelFactory))]
    [ExportMetadata("ModelName", "NS Cloud 2")]
    public class PlayerFactory : IDeviceViewModelFactory
    {
        public IDeviceViewModel CreateDeviceViewModel(IDeviceModel model) { return new ViewModel("player", model); }
    }

    // Names the factory that made it and holds the model it was given.
    public class ViewModel : IDeviceViewModel
    {
        /// <summary>
        /// DeviceName is the factory's label, so a test can tell which factory made the view model.
        /// </summary>
        public ViewModel(string factory, IDeviceModel model) { DeviceName = factory; DeviceModel = model; }
        public string DeviceName { get; private set; }
        public IDeviceModel DeviceModel { get; set; }
        public string FriendlyName { get; set; }
        /// <summary>
        /// Both IDs read through to the model, so a view model without a model throws here.
        /// </summary>
        public string SerialNumber { get { return DeviceModel.SerialNumber; } }
        public string DeviceUniqueID { get { return DeviceModel.DeviceUniqueID; } }
        public bool IsLocked { get; set; }
        /// <summary>
        /// Capacity is always 0, and every image, list and command below is null.
        /// </summary>
        public ulong Capacity { get { return 0; } }
        public bool IsEnabled { get; set; }
        public bool IsSelected { get; set; }
        public IAppDataModel AppDataModel { get; set; }
        public string DeviceNameLine1 { get { return DeviceName; } }
        public string DeviceNameLine2 { get { return null; } }
        public Uri DeviceImageFrontFacing { get { return null; } }
        public Uri DeviceImage { get { return null; } }
        public Uri SelectedDeviceImage { get { return null; } }
        public IEnumerable<IFileSystemViewModel> FileSystems { get { return null; } }
        public IFileSystemViewModel SelectedFileSystem { get; set; }
        public IEnumerable<IDeviceCapability> Capabilities { get { return null; } }
        public IDeviceCapability SelectedCapability { get; set; }
        public IEnumerable<IDeviceCapability> SecurityCapabilities { get { return null; } }
        public IDeviceCapability SelectedSecurityCapability { get; set; }
        public IEnumerable<IDeviceCapability> UtilityCapabilities { get { return null; } }
        public IDeviceCapability SelectedUtilityCapability { get; set; }
        public void RefreshBadges() { }
        public void RefreshFileSystems() { }
        public void UpdateViewModel() { }
        public ICommand EjectCommand { get { return null; } }
        public ICommand SelectCommand { get { return null; } }
        /// <summary>
        /// Order and equality use DeviceUniqueID alone; a null ID throws.
        /// </summary>
        public int CompareTo(IDeviceViewModel other) { return DeviceUniqueID.CompareTo(other.DeviceUniqueID); }
        public bool Equals(IDeviceViewModel other) { return DeviceUniqueID.Equals(other.DeviceUniqueID); }
    }
}
