/*
 * Holds the fields of a WDTV device found through TalbeDex discovery. Identity, ordering and
 * hashing all use DeviceUniqueID, which is set from the serial number, in the same way as
 * NASDeviceModel. This lets the two kinds of record be compared as IDeviceModel values.
 */
using System;
using System.Collections.Generic;
using ObsaVio.DevicePlugin;

namespace ObsaVio.DeviceDiscoveryModel
{
    public class WDTVDeviceModel : IDeviceModel
    {
        #region Public Constructors

        /// <summary>
        /// Differs from the NAS local-discovery constructor in three ways: it uses an http URI, it
        /// takes PresentationURL from PresentationURLOrganic, and it sets Capacity explicitly to
        /// zero.
        /// </summary>
        public WDTVDeviceModel(TalbeDex.Device device)
        {
            IP = device.IP;
            MacAddress = device.MacAddress;
            DeviceName = device.ModelName;
            FriendlyName = device.FriendlyName;

            SerialNumber = device.SerialNumber;
            // Using the serial as the identity key means two discoveries of the same serial are
            // treated as one device.
            DeviceUniqueID = device.SerialNumber;
            VendorID = "1058";
            ProductID = device.Type;
            IsLocked = false;
            Capacity = 0;

            // With no port given, UriBuilder uses the scheme default, so the URI points at port 80
            // of the device IP.
            UriBuilder urlBuilder = new UriBuilder("http", device.IP);
            URL = urlBuilder.Uri;

            ModelName = device.ModelName;
            ModelNumber = device.ModelNumber;
            ModelDescription = device.ModelDescription;
            Manufacturer = device.Manufacturer;
            PresentationURL = device.PresentationURLOrganic;
            UDN = device.UDN;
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

        public Uri URL { get; set; }

        public string ModelName { get; set; }

        public string ModelNumber { get; set; }

        public string ModelDescription { get; set; }

        public string Manufacturer { get; set; }

        public string PresentationURL { get; set; }

        public string UDN { get; set; }

        #endregion Public Properties

        #region Virtual Methods

        /// <summary>
        /// Orders by DeviceUniqueID string comparison. A null argument returns 1. A null
        /// DeviceUniqueID on this record throws NullReferenceException.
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
        /// Equality depends on DeviceUniqueID alone, so any IDeviceModel with the same serial is
        /// equal to this one.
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
        /// Hashes only DeviceUniqueID to stay consistent with Equals. A null obj or a null ID
        /// throws.
        /// </summary>
        public int GetHashCode(IDeviceModel obj)
        {
            return obj.DeviceUniqueID.GetHashCode();
        }

        public override int GetHashCode()
        {
            return GetHashCode(this);
        }

        #endregion IEqualityComparer<IDeviceModel> Interface Methods
    }

}
