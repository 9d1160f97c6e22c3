/*
 * Builds a network-storage device record from one of two sources: a TalbeDex.Device found on the
 * local network, or a WD2GoDeviceUser account entry. Each constructor copies the source fields
 * into properties. Identity rests only on DeviceUniqueID, which both constructors take from the
 * serial number, so CompareTo, Equals and both GetHashCode overloads agree on which records are
 * the same device.
 */
using System;
using System.Management;
using ObsaVio.DevicePlugin;

namespace ObsaVio.DeviceDiscoveryModel
{
    public class NASDeviceModel : INASDeviceModel
    {
        #region Public Constructors

        /// <summary>
        /// Local-discovery path. The device IP becomes an https URI with no explicit port, so the
        /// scheme default of 443 applies. The descriptive model fields come straight from the
        /// discovered device.
        /// </summary>
        public NASDeviceModel(TalbeDex.Device device)
        {
            IsLocked = false;

            IP = device.IP;
            MacAddress = device.MacAddress;
            DeviceName = device.ModelName;
            FriendlyName = device.FriendlyName;

            SerialNumber = device.SerialNumber;

            // The serial number doubles as the identity key, so records built from different
            // sources for the same serial compare as equal.
            DeviceUniqueID = device.SerialNumber;

            UriBuilder urlBuilder = new UriBuilder("https", device.IP);
            URL = urlBuilder.Uri;

            // Both constructors here, and WDTVDeviceModel, set this same fixed VendorID.
            VendorID = "1058";

            ProductID = device.Type;


            ModelName = device.ModelName;
            ModelNumber = device.ModelNumber;
            ModelDescription = device.ModelDescription;
            Manufacturer = device.Manufacturer;
            PresentationURL = device.PresentationURL;
            UDN = device.UDN;
        }

        /// <summary>
        /// Account path. This source has no MAC address, so MacAddress stays null, and the model
        /// fields are set to empty strings. The two WD2go token properties are filled only by this
        /// constructor.
        /// </summary>
        public NASDeviceModel(WDOrionAPI.Serializable.WD2GoDeviceUser user)
        {
            IsLocked = false;

            IP = user.Device.LocalIp;
            DeviceName = user.Device.TypeName;
            FriendlyName = user.Device.FriendlyName;

            SerialNumber = user.Device.SerialNumber;

            DeviceUniqueID = user.Device.SerialNumber;

            // The host is FriendlyName, UserSubDomain and ServerDomain joined by dots, and the
            // port is HttpsPort. The Uri constructor throws UriFormatException if the joined text
            // is not a valid URI.
            URL = new Uri(string.Format("https://{0}.{1}.{2}:{3}", user.Device.FriendlyName,user.Device.UserSubDomain, user.Device.ServerDomain, user.Device.HttpsPort));

            VendorID = "1058";

            // ProductID holds the type name here. PluginManager.CreateNasDeviceViewModel may later
            // overwrite it with the matched plugin's UDN metadata.
            ProductID = user.Device.TypeName;

            ModelName = string.Empty;
            ModelNumber = string.Empty;
            ModelDescription = string.Empty;
            Manufacturer = string.Empty;
            PresentationURL = string.Empty;
            UDN = string.Empty;

            WD2goTokenID = user.DeviceUserId;
            WD2goTokenAuthCode = user.DeviceUserAuthCode;
        }

        #endregion Public Constructors

        #region Public Properties

        public string IP { get; private set; }

        public string MacAddress { get; private set; }

        public string DeviceName { get; private set; }

        public string FriendlyName { get; set; }

        public string SerialNumber { get; private set; }

        public string DeviceUniqueID { get; private set; }

        public string VendorID { get; private set; }

        public string ProductID { get; set; }

        public bool IsLocked { get; set; }

        public ulong Capacity { get; private set; }

        public string ModelName { get; set; }

        public string ModelNumber { get; set; }

        public string ModelDescription { get; set; }

        public string Manufacturer { get; set; }

        public string PresentationURL { get; set; }

        public string UDN { get; set; }

        public Uri URL { get; set; }

        public string WD2goTokenID { get; set; }

        public string WD2goTokenAuthCode { get; set; }

        #endregion Public Properties

        #region Virtual Methods

        /// <summary>
        /// Orders by DeviceUniqueID using string comparison. A null argument returns 1, so it sorts
        /// before this record. A null DeviceUniqueID on this record throws NullReferenceException.
        /// </summary>
        public virtual int CompareTo(IDeviceModel b)
        {
            if (b == null)
            {
                return 1;
            }

            return this.DeviceUniqueID.CompareTo(b.DeviceUniqueID);
        }

        #endregion

        #region IEquatable<IDeviceModel> Interface Methods

        /// <summary>
        /// Compares DeviceUniqueID alone, so this record equals any IDeviceModel with the same
        /// serial, including a WDTVDeviceModel.
        /// </summary>
        public bool Equals(IDeviceModel other)
        {
            if (other == null)
            {
                return false;
            }

            return this.DeviceUniqueID.Equals(other.DeviceUniqueID);
        }

        #endregion IEquatable<IDeviceModel> Interface Methods

        #region IEqualityComparer<IDeviceModel> Interface Methods


        /// <summary>
        /// Hashes DeviceUniqueID only, which keeps the hash consistent with Equals. A null obj or a
        /// null DeviceUniqueID throws.
        /// </summary>
        public int GetHashCode(IDeviceModel obj)
        {
            return obj.DeviceUniqueID.GetHashCode();
        }

        /// <summary>
        /// Routes through the comparer overload so both hash paths always return the same value.
        /// </summary>
        public override int GetHashCode()
        {
            return GetHashCode(this);
        }

        #endregion IEqualityComparer<IDeviceModel> Interface Methods
    }
}
