/*
 * Holds the name, IP address, port and byte order of a locally managed Ethernet device. It
 * round-trips these four values through ISerializable: GetObjectData writes them under fixed keys,
 * and the private serialization constructor reads the same keys back.
 */
namespace Qualefen.Chp.Communication
{
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Runtime.Serialization;

    /// <summary>
    /// A class to represent device information for an Ethernet based device being locally managed.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{Name} {Address}:{OSPort} LE:{IsLittleEndian}")]
    public sealed class EthernetDeviceContextInfo : ISerializable
    {
        #region Constructors

        /// <summary>
        /// These keys pair GetObjectData with the deserialization constructor, so renaming one
        /// breaks reading of data written under the old name.
        /// </summary>
        const string s_nameSerializationKey = "Name";
        const string s_addressSerializationKey = "Address";
        const string s_osPortSerializationKey = "OSPort";
        const string s_isLittleEndianSerializationKey = "IsLittleEndian";

        /// <summary>
        /// No argument is validated, so a null name or address, or any port value, is stored as
        /// given.
        /// </summary>
        public EthernetDeviceContextInfo(string name, IPAddress address, int osPort, bool isLittleEndian)
        {
            Name = name;
            Address = address;
            OSPort = osPort;
            IsLittleEndian = isLittleEndian;
        }

        private EthernetDeviceContextInfo(SerializationInfo info, StreamingContext context)
        {
            // A null name round-trips as null.
            Name = info.GetString(s_nameSerializationKey);
            // GetValue returns object, so the stored IPAddress has to be cast back to its type.
            Address = (IPAddress)info.GetValue(s_addressSerializationKey, typeof(IPAddress));
            OSPort = info.GetInt32(s_osPortSerializationKey);
            IsLittleEndian = info.GetBoolean(s_isLittleEndianSerializationKey);
        }
        #endregion
        #region Members

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            info.AddValue(s_nameSerializationKey, Name);
            info.AddValue(s_addressSerializationKey, Address);
            info.AddValue(s_osPortSerializationKey, OSPort);
            info.AddValue(s_isLittleEndianSerializationKey, IsLittleEndian);
        }

        public string Name { get; set; }

        public IPAddress Address { get; set; }

        public int OSPort { get; set; }

        public bool IsLittleEndian { get; set; }
        #endregion
    }
}
