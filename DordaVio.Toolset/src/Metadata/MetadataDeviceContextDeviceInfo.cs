using Qualefen.Chp.Communication.Discovery;

using System;
using System.Net;
using System.Runtime.Serialization;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Represents a metadata device information object.
    /// Provides device information without having to know about
    /// actual device information instances as they don't implement
    /// an interface.
    /// </summary>   
    [Serializable]
    [System.Diagnostics.DebuggerDisplay("{Name} {Address}:{OSPort} LE:{IsLittleEndian}")]
    public sealed class MetadataDeviceContextDeviceInfo : ISerializable, ILegacyMetadataDeviceContextDeviceInfo
    {
        /// <summary>
        /// The name serialization key.
        /// </summary>
        private const string s_nameSerializationKey = "Name";

        /// <summary>
        /// The address serialization key.
        /// </summary>
        private const string s_addressSerializationKey = "Address";

        /// <summary>
        /// The os port serialization key.
        /// </summary>
        private const string s_osPortSerializationKey = "OSPort";

        /// <summary>
        /// The is little endian serialization key.
        /// </summary>
        private const string s_isLittleEndianSerializationKey = "IsLittleEndian";

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataDeviceContextDeviceInfo"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="address">The address.</param>
        /// <param name="osPort">The os port.</param>
        /// <param name="isLittleEndian">The is little endian.</param>
        public MetadataDeviceContextDeviceInfo(string name, IPAddress address, int osPort, bool isLittleEndian)
        {
            // No validation; name and address may be null.
            this.Name = name;
            this.Address = address;
            this.OSPort = osPort;
            this.IsLittleEndian = isLittleEndian;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataDeviceContextDeviceInfo"/> class.
        /// </summary>
        /// <param name="info">The serialisation information object.</param>
        /// <param name="context">The streaming context.</param>
        private MetadataDeviceContextDeviceInfo(SerializationInfo info, StreamingContext context)
        {
            // Keys must match those written in GetObjectData or deserialization throws.
            this.Name = info.GetString(s_nameSerializationKey);
            this.Address = (IPAddress)info.GetValue(s_addressSerializationKey, typeof(IPAddress));
            this.OSPort = info.GetInt32(s_osPortSerializationKey);
            this.IsLittleEndian = info.GetBoolean(s_isLittleEndianSerializationKey);
        }

        /// <summary>
        /// Populates a <see cref="SerializationInfo" /> with the data needed to serialize the current <see cref="MetadataDeviceContextDeviceInfo" />.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> to populate with data.</param>
        /// <param name="context">The destination (see <see cref="StreamingContext" />) for this serialization.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            //Validate arguments
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            //Add the data
            info.AddValue(s_nameSerializationKey, this.Name);
            // IPAddress is stored as an object and read back with an explicit type in the
            // deserialization constructor.
            info.AddValue(s_addressSerializationKey, this.Address);
            info.AddValue(s_osPortSerializationKey, this.OSPort);
            info.AddValue(s_isLittleEndianSerializationKey, this.IsLittleEndian);
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get; private set;
        }

        /// <summary>
        /// Gets the address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        public IPAddress Address
        {
            get; private set;
        }

        /// <summary>
        /// Gets the os port.
        /// </summary>
        /// <value>
        /// The os port.
        /// </value>
        public int OSPort
        {
            get; private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is little endian.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is little endian; otherwise, <c>false</c>.
        /// </value>
        public bool IsLittleEndian
        {
            get; private set;
        }
    }
}
