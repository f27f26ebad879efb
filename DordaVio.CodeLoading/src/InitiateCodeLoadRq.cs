using System.Net;

namespace DordaVio.CodeLoading
{
    /// <summary>
    /// Start code load request
    /// </summary>
    public class InitiateCodeLoadRq
    {
        /// <summary>
        /// The section name by which targetted variable expressions
        /// will be addressed
        /// </summary>
        public static readonly int SectionNameLength = 28;

        /// <summary>
        /// The filename and path by which the file image are addressed
        /// </summary>
        public static readonly int FileNameLength = 458;

        /// <summary>
        /// The md5 hash of the file
        /// </summary>
        public static readonly int DigestLength = 16;

        /// <summary>
        /// Construct new request
        /// </summary>
        public InitiateCodeLoadRq(
            string sectionName,
            byte[] digest,
            uint fileLength,
            IPAddress ipAddress,
            ushort ipPort,
            string fileName)
        {
            // Outgoing requests always carry the InitiateCodeLoad id.
            MessageId = CodeLoaderMessageId.InitiateCodeLoad;
            SectionName = sectionName;
            Digest = digest;
            FileLength = fileLength;
            IpAddress = ipAddress;
            IpPort = ipPort;
            Filename = fileName;
        }

        /// <summary>
        /// Construct code load request from a stream
        /// </summary>
        public InitiateCodeLoadRq(ByteStreamReader reader)
        {
            // Reads fields in the same order and fixed widths as Serialize. Changing any width
            // constant changes the wire layout in both directions.
            MessageId = (CodeLoaderMessageId)reader.Read<uint>();
            SectionName = reader.ReadAsciiString(SectionNameLength);
            Digest = new byte[DigestLength];
            reader.ReadRawBytes(Digest);
            FileLength = reader.Read<uint>();
            IpAddress = reader.ReadIPAddressInNetworkByteOrder();
            IpPort = reader.ReadIPPortFromNetworkByteOrder();
            Filename = reader.ReadAsciiString(FileNameLength);
        }

        /// <summary>
        /// Serialize request to a stream
        /// </summary>
        public void Serialize(ByteStreamWriter writer)
        {
            // The layout is a 4-byte id, a 28-byte section name, a 16-byte digest and a 4-byte
            // length, then the address, the port and a 458-byte file name. The uint fields follow
            // the writer's byte order, while the address and port are always in network order. The
            // digest is written raw, so it must be exactly DigestLength bytes to keep the later
            // fields in place.
            writer.Write((uint)MessageId);
            writer.WriteAsciiString(SectionName, SectionNameLength);
            writer.WriteRawBytes(Digest);
            writer.Write(FileLength);
            writer.WriteIPAddressInNetworkByteOrder(IpAddress);
            writer.WriteIPPortInNetworkByteOrder(IpPort);
            writer.WriteAsciiString(Filename, FileNameLength);
        }

        /// <summary>
        /// Gets the message identifier
        /// </summary>
        public CodeLoaderMessageId MessageId { get; private set; }

        /// <summary>
        /// Gets the section name by which targetted variable expressions
        /// will be addressed
        /// </summary>
        public string SectionName { get; private set; }

        /// <summary>
        /// Gets the md5 hash of the file
        /// </summary>
        public byte[] Digest { get; private set; }

        /// <summary>
        /// Gets the size of the file
        /// </summary>
        public uint FileLength { get; private set; }

        /// <summary>
        /// Gets the ipv4 address of the TFTP server
        /// </summary>
        public IPAddress IpAddress { get; private set; }

        /// <summary>
        /// Gets the tftp port
        /// </summary>
        public ushort IpPort { get; private set; }

        /// <summary>
        /// Gets the filename and path by which the file image are addressed
        /// </summary>
        public string Filename { get; private set; }
    }
}
