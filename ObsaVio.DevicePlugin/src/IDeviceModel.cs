using System;

namespace ObsaVio.DevicePlugin
{
    /// <summary>
    /// A device as discovery found it; devices are ordered and compared by DeviceUniqueID.
    /// </summary>
    public interface IDeviceModel : IComparable<IDeviceModel>, IEquatable<IDeviceModel>
    {
        string DeviceName { get; }

        string FriendlyName { get; set; }

        string SerialNumber { get; }

        string DeviceUniqueID { get; }

        string VendorID { get; }

        string ProductID { get; }

        bool IsLocked { get; set; }

        ulong Capacity { get; }
    }

    /// <summary>
    /// A network storage device; its model name is set from the plug-in that serves it.
    /// </summary>
    public interface INASDeviceModel : IDeviceModel
    {
        string ModelName { get; set; }
    }

    /// <summary>
    /// A direct-attached drive with a virtual CD (the path of its root, or empty when it has none).
    /// </summary>
    public interface IDASDeviceModel2 : IDeviceModel
    {
        string VirtualCD { get; }
    }
}
