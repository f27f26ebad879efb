namespace Qualefen.Chp.Communication
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using DordaVio;
    using Properties;


    /// <summary>
    /// Contains information for identifying a CHP device.
    /// </summary>
    /// <remarks>Uniqueness determined by meta file name and serial number.</remarks>
    [Serializable]
    public class DeviceInfo : IDeviceInfo, IEquatable<IDeviceInfo>
    {
        #region Fields

        private const int s_currentVersion = 1;

        private const string s_versionSerializationKey = "Version";
        private const string s_metafileNameSerializationKey = "MetafileName";
        private const string s_serialNumberSerializationKey = "SerialNumber";
        private const string s_isLittleEndianSerializationKey = "IsLittleEndian";

        /// <summary>
        /// Equality and hashing use only the metafile name and serial number. DiscoveredVariant and
        /// IsLittleEndian are ignored, so two instances that differ only in those compare equal.
        /// </summary>
        private readonly string m_metafileName;
        private readonly int m_serialNumber;
        private readonly string m_discoveredVariant;
        private readonly bool m_isLittleEndian;
        #endregion


        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInfo"/> class.
        /// </summary>
        /// <param name="metafileName">Name of the metafile.</param>
        /// <param name="discoveredVariant">The variant of the device.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="isLittleEndian">If set to <c>true</c> it is little endian.</param>
        public DeviceInfo(string metafileName, string discoveredVariant, int serialNumber, bool isLittleEndian)
        {
            // Null names become empty, so MetadataName, ProjectName and IsAutoCoding never see
            // null from this constructor.
            this.m_metafileName = metafileName ?? string.Empty;
            this.m_discoveredVariant = discoveredVariant ?? string.Empty;
            this.m_serialNumber = serialNumber;
            this.m_isLittleEndian = isLittleEndian;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInfo"/> class for serialized data transfer.
        /// </summary>
        /// <param name="info">Object holding information required to serialize/deserialize object.</param>
        /// <param name="context">Describes source and destination of the serialization stream.</param>
        /// <exception cref="IOException">Given serialized data is not supported by this version.</exception>
        protected DeviceInfo(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            m_metafileName = info.GetString(s_metafileNameSerializationKey);
            m_serialNumber = info.GetInt32(s_serialNumberSerializationKey);
            // Data holding only the two members MetafileName and SerialNumber carries no version
            // or endianness, and is read as not little endian. The version check applies only when
            // more members are present.
            if (info.MemberCount > 2)
            {
                int version = info.GetInt32(s_versionSerializationKey);
                if (version > s_currentVersion)
                {
                    throw new System.IO.IOException(Resources.Exception_DeviceDiscoveryPersistenceTooNew);
                }

                m_isLittleEndian = info.GetBoolean(s_isLittleEndianSerializationKey);
            }
            else
            {
                m_isLittleEndian = false;
            }
        }
        #endregion


        #region Properties

        /// <summary>
        /// Gets the "metafile" name. This is the name of the metafile of the connected ADL
        /// device.
        /// </summary>
        public string MetafileName
        {
            get { return m_metafileName; }
        }

        /// <summary>
        /// Gets the "device" name. This is the name of the ADL device as stored in the
        /// metafile.
        /// </summary>
        public string DeviceName
        {
            get { return m_metafileName; }
        }

        /// <summary>
        /// Gets the serial number of the connected device.
        /// </summary>
        public int SerialNumber
        {
            get { return m_serialNumber; }
        }

        /// <summary>
        /// Gets the variant name of the device as discovered by the CHP.  This can then be used looking up a variant.
        /// </summary>
        public string DiscoveredVariant
        {
            get { return m_discoveredVariant; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is little endian.
        /// </summary>
        public bool IsLittleEndian
        {
            get { return m_isLittleEndian; }
        }

        /// <summary>
        /// Gets a value indicating whether the metafile used was generated by the firmware
        /// based on the configuration register or some other method like project file.
        /// </summary>
        public bool IsAutoCoding { get { return m_metafileName.Contains("@"); } }

        /// <summary>
        /// Gets the metadata name portion of the metafile name used to identify the device.
        /// </summary>
        public string MetadataName { get { return m_metafileName.Split('@').First(); } }

        /// <summary>
        /// Gets the name of the project used to create the metadata used.
        /// </summary>
        /// <remarks>Null if the metafile name does not include a project name.</remarks>
        public string ProjectName
        {
            get
            {
                // Example: "Logger@Car" gives MetadataName "Logger", ProjectName "Car" and
                // IsAutoCoding true. "Logger" gives "Logger", null and false. Only the first '@'
                // splits, so "A@B@C" gives MetadataName "A" and ProjectName "B@C".
                int index = m_metafileName.IndexOf('@');
                if (index < 0)
                {
                    return null;
                }

                // +1 is there to skip the '@' symbol.
                return m_metafileName.Substring(index + 1);
            }
        }
        #endregion


        #region Methods

        #region IEquatable<DeviceInfo> Members

        /// <summary>
        /// Decides if this object is the same as another.
        /// </summary>
        /// <param name="other">The other <see cref="DeviceInfo"/>.</param>
        /// <returns>True of the referenced objects are equal.</returns>
        public bool Equals(IDeviceInfo other)
        {
            // The cast accepts any DeviceInfo, so an instance of a derived class compares by the
            // same two fields.
            DeviceInfo otherDevice = other as DeviceInfo;

            return otherDevice != null
                && SerialNumber == otherDevice.SerialNumber
                && MetafileName == otherDevice.MetafileName;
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
            // Same two fields as Equals. MetafileName is non-null when built by the public
            // constructor.
            return MetafileName.GetHashCode() ^ SerialNumber.GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Example: "Logger", 42 gives "Logger #42".
            return string.Format(CultureInfo.InvariantCulture, "{0} #{1}", MetafileName, SerialNumber);
        }
        #endregion
        #endregion
    }
}
