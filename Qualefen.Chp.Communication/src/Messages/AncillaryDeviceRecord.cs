/*
 * Carries one ancillary device's two names, serial number, address and three ports as a protocol
 * record with Id 4, and converts it to and from a byte stream. Serialize and Deserialize walk the
 * same field order, so a field added to one must be added at the same spot in the other or every
 * later field is misread.
 */
namespace Qualefen.Chp.Communication.Messages
{
    using System;
    using System.Net;

    public class AncillaryDeviceRecord : IChpProtocolRecord
    {
        public const ushort RecordId = 4;
        /// <summary>
        /// Both name strings are written and read with this width.
        /// </summary>
        const int s_deviceNameLengthBytes = 32;

        public string ChpDeviceName { get; set; }

        public int ChpSerialNumber { get; set; }

        public string Name { get; set; }

        public IPAddress ConnectedAddress { get; set; }

        public int ConnectedPort { get; set; }

        public int CommandPort { get; set; }

        public int KeepAlivePort { get; set; }

        public ushort Id
        {
            get { return RecordId; }
        }

        public void Serialize(DordaVio.ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.WriteAsciiString(ChpDeviceName, s_deviceNameLengthBytes);
            writer.Write(ChpSerialNumber);
            writer.WriteAsciiString(Name, s_deviceNameLengthBytes);
            writer.WriteIPAddressInNetworkByteOrder(ConnectedAddress);
            // The int ports go out as 16 bits, and the cast keeps only the low bits, so a port of
            // 70000 would be sent as 4464.
            writer.WriteIPPortInNetworkByteOrder((ushort)ConnectedPort);
            writer.WriteIPPortInNetworkByteOrder((ushort)CommandPort);
            writer.WriteIPPortInNetworkByteOrder((ushort)KeepAlivePort);
        }

        public void Deserialize(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            ChpDeviceName = reader.ReadAsciiString(s_deviceNameLengthBytes);
            ChpSerialNumber = reader.Read<Int32>();
            Name = reader.ReadAsciiString(s_deviceNameLengthBytes);
            // Address and ports are read in network byte order, mirroring the writes in Serialize.
            ConnectedAddress = reader.ReadIPAddressInNetworkByteOrder();
            ConnectedPort = reader.ReadIPPortFromNetworkByteOrder();
            CommandPort = reader.ReadIPPortFromNetworkByteOrder();
            KeepAlivePort = reader.ReadIPPortFromNetworkByteOrder();
        }
    }
}
