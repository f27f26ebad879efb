namespace DordaVio.Toolset.Ethernet.Messages
{
    using System;
    using System.Net;

    /// <summary>
    /// Describes a record containing information about a component's ancillary device.
    /// </summary>
    public class AncillaryDeviceRecord : IChpProtocolRecord
    {
        /// <summary>
        /// <b> Record ID: 4 </b>
        /// <para>Used to query detailed information about a component's ancillary device.</para>
        /// </summary>
        public const ushort RecordId = 4;

        /// <summary>
        /// The same 32-byte width is used for both the CHP device name and the plain name.
        /// </summary>
        private const int s_deviceNameLengthBytes = 32;

        /// <summary>
        /// Gets or sets the CHP name of this device.
        /// </summary>
        public string ChpDeviceName { get; set; }

        /// <summary>
        /// Gets or sets the CHP serial number of this device.
        /// </summary>
        public int ChpSerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the name of this device.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets an <c>IPAddress</c> specifying the connected IP address of this device.
        /// </summary>
        public IPAddress ConnectedAddress { get; set; }

        /// <summary>
        /// Gets or sets the connected port of this device.
        /// </summary>
        public int ConnectedPort { get; set; }

        /// <summary>
        /// Gets or sets the command port of this device.
        /// </summary>
        public int CommandPort { get; set; }

        /// <summary>
        /// Gets or sets the keep alive port of this device.
        /// </summary>
        public int KeepAlivePort { get; set; }

        /// <summary>
        /// Gets the record identifier.
        /// </summary>
        public ushort Id
        {
            get { return RecordId; }
        }

        /// <summary>
        /// Serializes this record to the given writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void Serialize(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Layout: 32-byte name, 4-byte serial, 32-byte name, 4-byte IPv4 address, then three
            // 2-byte ports, all in network byte order. That makes 78 bytes.
            writer.WriteAsciiString(ChpDeviceName, s_deviceNameLengthBytes);
            writer.Write(ChpSerialNumber);
            writer.WriteAsciiString(Name, s_deviceNameLengthBytes);
            writer.WriteIPAddressInNetworkByteOrder(ConnectedAddress);
            // Casting to ushort keeps only the low 16 bits, so a port of 65536 would be written as
            // 0.
            writer.WriteIPPortInNetworkByteOrder((ushort)ConnectedPort);
            writer.WriteIPPortInNetworkByteOrder((ushort)CommandPort);
            writer.WriteIPPortInNetworkByteOrder((ushort)KeepAlivePort);
        }

        /// <summary>
        /// Deserializes this record from the given reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public void Deserialize(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            ChpDeviceName = reader.ReadAsciiString(s_deviceNameLengthBytes);
            ChpSerialNumber = reader.Read<int>();
            Name = reader.ReadAsciiString(s_deviceNameLengthBytes);
            // The address and ports use network byte order, unlike the integer serial number
            // above, so the reader calls must match the writer calls field by field.
            ConnectedAddress = reader.ReadIPAddressInNetworkByteOrder();
            ConnectedPort = reader.ReadIPPortFromNetworkByteOrder();
            CommandPort = reader.ReadIPPortFromNetworkByteOrder();
            KeepAlivePort = reader.ReadIPPortFromNetworkByteOrder();
        }
    }
}
