/*
 * Describes the Dropbox cloud target as a device model whose identifying fields are fixed strings
 * set in the constructor. Ordering, equality and hashing all go through DeviceUniqueID, so every
 * instance of this class compares equal to every other instance.
 */
using System;
using ObsaVio.DevicePlugin;

namespace Dropbox
{
    public class DropboxDeviceModel : IDeviceModel, IComparable<IDeviceModel>, IEquatable<IDeviceModel>
    {
        public DropboxDeviceModel()
            : base()
        {
            this.IsLocked = false;
            this.ProductID = this.DeviceName = "Dropbox";
            this.SerialNumber = "Dropbox";
            this.VendorID = "Dropbox";
            // Every instance holds this same ID, and CompareTo, Equals and GetHashCode rely on it
            // alone. FriendlyName and Capacity are never set here, so they stay null and 0.
            this.DeviceUniqueID = "zzzz_dropbox";
        }

        #region IDeviceModel Members

        public string DeviceName { get;private set; }

        public string FriendlyName { get;set; }

        public string SerialNumber { get;private set; }

        public string DeviceUniqueID { get;private set; }

        public string VendorID { get;private set; }

        public string ProductID { get;private set; }

        public bool IsLocked { get;set; }

        public ulong Capacity { get; private set; }

        #endregion

        #region IComparable<IDeviceModel> Members

        public virtual int CompareTo(IDeviceModel b)
        {
            // A null argument sorts before this instance. Otherwise the IDs are compared as
            // strings, so against an ID such as "abc", "zzzz_dropbox" yields a positive value.
            if (ReferenceEquals(b, null)) return 1;
            else return (DeviceUniqueID.CompareTo(b.DeviceUniqueID));
        }

        #endregion

        #region IEquatable<IDeviceModel> Members

        public virtual bool Equals(IDeviceModel other)
        {
            if (ReferenceEquals(other, null)) return false;

            return DeviceUniqueID.Equals(other.DeviceUniqueID);
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets the model number of the device
        /// </summary>
        public string ModelNumber
        {
            get
            {
                return "Dropbox"; 
            }
        }

        public bool IsProFeature
        {
            get
            {
                return true;
            }
        }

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
            // Hashes the same field that Equals compares, so equal models always hash alike.
            return this.DeviceUniqueID.GetHashCode();
        }

        #endregion

    }
}
