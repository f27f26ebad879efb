namespace Qualefen.Chp.Communication
{
    using System;
    using System.Globalization;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using DordaVio;
    using Properties;


    /// <summary>
    /// Defines identity of an external device connected to a Host.
    /// </summary>
    [Serializable]
    public sealed class AuxiliaryDeviceInfo : IDeviceInfo, IEquatable<IDeviceInfo>, ISerializable
    {
        /// <summary>
        /// With a serial number, a device is identified by name plus serial, and Id is only a
        /// label. Without one, Id is what tells apart devices of the same name.
        /// </summary>
        private readonly string m_deviceName;
        private readonly int? m_serialNumber;
        private readonly bool m_isLittleEndian;
        private string m_id;

        /// <summary>
        /// These keys are the names written by GetObjectData and read by the serialization
        /// constructor. Renaming one makes stored data unreadable.
        /// </summary>
        private const string s_versionSerializationKey = "Version";
        private const string s_deviceNameSerializationKey = "DeviceName";
        private const string s_isLittleEndianSerializationKey = "IsLittleEndian";
        private const string s_serialNumberSerializationKey = "SerialNumber";
        private const string s_idSerializationKey = "Id";
        /// <summary>
        /// Raise this when the stored layout changes. Readers reject data whose version is higher
        /// than their own with an IOException.
        /// </summary>
        private const int s_persistenceVersion = 1;


        /// <summary>
        /// Initializes a new instance of the <see cref="AuxiliaryDeviceInfo"/> class.
        /// </summary>
        /// <param name="deviceName">Name of the device.</param>
        /// <param name="isLittleEndian">Endianness.</param>
        /// <param name="serialNumber">(Optional) Serial number.</param>
        /// <param name="id">Consistent transient id.</param>
        public AuxiliaryDeviceInfo(string deviceName, bool isLittleEndian, int? serialNumber, string id)
        {
            m_deviceName = deviceName;
            m_isLittleEndian = isLittleEndian;
            m_serialNumber = serialNumber;
            m_id = id;
        }

        /// <summary>
        /// The runtime finds this constructor through ISerializable, so its access level does not
        /// matter. The version is checked before any field is read.
        /// </summary>
        internal AuxiliaryDeviceInfo(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            int version = info.GetInt32(s_versionSerializationKey);
            if (version > s_persistenceVersion)
            {
                throw new System.IO.IOException(Resources.Exception_DeviceDiscoveryPersistenceTooNew);
            }

            m_deviceName = info.GetString(s_deviceNameSerializationKey);
            m_isLittleEndian = info.GetBoolean(s_isLittleEndianSerializationKey);
            // A missing serial number is stored as null, so it is read back as int? rather than
            // with GetInt32.
            m_serialNumber = (int?)info.GetValue(s_serialNumberSerializationKey, typeof(int?));
            m_id = info.GetString(s_idSerializationKey);
        }

        /// <summary>
        /// GetObjectData override as part of being serializable and part of 'backing store'
        /// </summary>
        /// <param name="info">Object receiving the serialized data.</param>
        /// <param name="context">Describes the destination of the serialization stream.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            info.AddValue(s_versionSerializationKey, s_persistenceVersion);
            info.AddValue(s_deviceNameSerializationKey, this.DeviceName);
            info.AddValue(s_isLittleEndianSerializationKey, this.IsLittleEndian);
            info.AddValue(s_serialNumberSerializationKey, this.SerialNumber);
            info.AddValue(s_idSerializationKey, this.Id);

        }

        #region IDeviceInfo Members

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>The name of the device.</value>
        public string DeviceName
        {
            get { return m_deviceName; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is little endian.
        /// </summary>
        /// <remarks>Optional for devices with a serial number.</remarks>
        /// <value>
        /// 	<c>true</c> if this instance is little endian; otherwise, <c>false</c>.
        /// </value>
        public bool IsLittleEndian
        {
            get { return m_isLittleEndian; }
        }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        /// <value>The serial number or null if not available.</value>
        public int? SerialNumber
        {
            get { return m_serialNumber; }
        }

        /// <summary>
        /// Gets or sets the consistent transient id of the device.
        /// </summary>
        /// <value>The consistent transient id of the device.</value>
        public string Id
        {
            get { return m_id; }
            set
            {
                // Id may change only when a serial number exists. Id then takes no part in Equals
                // or GetHashCode, so changing it never moves an instance within a hash set or
                // dictionary.
                if (!CanUpdateId)
                {
                    throw new InvalidOperationException("Cannot update Id if CanUpdateId is false");
                }
                m_id = value;
            }
        }
        /// <summary>
        /// Gets a value indicating whether the Id is updateable.
        /// This is the case when the device has a serial number.
        /// </summary>
        /// <value><c>true</c> if this instance is updatable; otherwise, <c>false</c>.</value>
        public bool CanUpdateId
        {
            get { return this.m_serialNumber.HasValue; }
        }
        #endregion
        #region IEquatable<AuxiliaryDeviceInfo> Members

        /// <summary>
        /// Determines whether the specified <see cref="IDeviceInfo"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="other">The <see cref="IDeviceInfo"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns>
        /// true if the specified <see cref="IDeviceInfo"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public bool Equals(IDeviceInfo other)
        {
            AuxiliaryDeviceInfo otherDevice = other as AuxiliaryDeviceInfo;
            // Two null serial numbers count as a match here, and Id then decides.
            bool same = otherDevice != null
                && DeviceName == otherDevice.DeviceName
                && this.SerialNumber == otherDevice.SerialNumber;

            if (same)
            {
                if (!this.SerialNumber.HasValue)
                {
                    same = (this.Id == otherDevice.Id);
                }
            }

            return same;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as IDeviceInfo);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // A null serial number hashes to 0. Id is mixed in only when there is no serial
            // number, matching Equals.
            int hashCode = this.SerialNumber.GetHashCode();

            if (this.DeviceName != null) hashCode ^= this.DeviceName.GetHashCode();
            if ((this.SerialNumber == null) && (this.Id != null)) hashCode ^= this.Id.GetHashCode();

            return hashCode;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Example: "Dev", 7, "a" gives Dev #7 "a". Without a serial number it gives Dev "a".
            return this.SerialNumber.HasValue ? string.Format(CultureInfo.InvariantCulture, "{0} #{1} \"{2}\"", this.DeviceName, this.SerialNumber, this.Id) : string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\"", this.DeviceName, this.Id);
        }
        #endregion
    }
}
