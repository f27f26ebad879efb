#pragma warning disable SA1101 // Prefix local calls with this
using System;
using System.Net;
using System.Text.RegularExpressions;
using DordaVio;
using DordaVio.Diagnostics;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery record containing the primary
    /// communications information from a device supporting discovery.
    /// </summary>
    public class ChpProtocolInfoRecord : IChpProtocolRecord
    {
        /// <summary>
        /// The numeric Id of the record according CHP standards.
        /// </summary>
        public const ushort RecordId = 0;

        private const int s_guidLengthBytes = 16;
        private const int s_deviceNameLengthBytes = 32;

        /// <summary>
        /// Accepts 1 to 255 characters; the first and last must be a letter, digit, dot or
        /// underscore (the last may also be a hyphen), and the ranges " -." and "0-@" in the middle
        /// class also admit the printable characters between space and '@' except '/'.
        /// </summary>
        private static readonly Regex s_metafileNameRegex = new Regex(@"^[A-Za-z0-9\._]([A-Za-z0-9\._ -.0-@]{0,253}[A-Za-z0-9-\._])?$");
        /// <summary>
        /// Static, so shared by every instance and every device: after the first invalid name is
        /// logged, later ones from any device are not logged for the rest of the process.
        /// </summary>
        private static bool s_haveLoggedOccurenceOfInvalidMetafileName;

        private const string s_source = "CHP Protocol Info Record";

        /// <summary>
        /// The device name string.
        /// </summary>      
        public string DeviceName { get; set; }

        /// <summary>
        /// The device serial number.
        /// </summary>
        public int SerialNumber { get; set; }

        /// <summary>
        /// The device IP address.
        /// </summary>
        public IPAddress ConnectedAddress { get; set; }

        /// <summary>
        /// The device TCP command port.
        /// </summary>
        public int ConnectedPort { get; set; }

        /// <summary>
        /// The device OSEK communications port.
        /// </summary>
        public int OSPort { get; set; }

        /// <summary>
        /// The device keep alive ping port.
        /// </summary>
        public int KeepAlivePort { get; set; }

        /// <summary>
        /// The Guid associated with the Toolset (by setup).
        /// </summary>
        public Guid SetupGuid { get; set; }

        /// <summary>
        /// The version of the metafile supported by the device.
        /// </summary>
        public int MetafileVersion { get; set; }

        /// <summary>
        /// The name of the metafile.
        /// </summary>
        public string MetafileName { get; set; }

        /// <inheritdoc />
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // Field order and widths here are the wire layout and must match Deserialize exactly;
            // the device name occupies a fixed 32 bytes.
            writer.WriteAsciiString(DeviceName, s_deviceNameLengthBytes);
            writer.Write(SerialNumber);
            writer.WriteIPAddressInNetworkByteOrder(ConnectedAddress);
            writer.WriteIPPortInNetworkByteOrder((ushort)ConnectedPort);
            writer.WriteIPPortInNetworkByteOrder((ushort)OSPort);
            writer.WriteIPPortInNetworkByteOrder((ushort)KeepAlivePort);
            // Guid.ToByteArray uses the mixed-endian layout of System.Guid, and the Guid(byte[])
            // constructor in Deserialize reverses it, so both ends must use the same convention.
            writer.WriteRawBytes(SetupGuid.ToByteArray());
            // The signed version is reinterpreted as unsigned; Deserialize reverses this with an
            // unchecked cast, so a negative value round-trips unchanged.
            writer.Write((uint)MetafileVersion);
            // No length is passed, so the name is variable length and must stay the last field of
            // the record.
            writer.WriteAsciiString(MetafileName);
        }

        /// <inheritdoc />
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            DeviceName = reader.ReadAsciiString(s_deviceNameLengthBytes);
            SerialNumber = reader.Read<int>();
            ConnectedAddress = reader.ReadIPAddressInNetworkByteOrder();
            ConnectedPort = reader.ReadIPPortFromNetworkByteOrder();
            OSPort = reader.ReadIPPortFromNetworkByteOrder();
            KeepAlivePort = reader.ReadIPPortFromNetworkByteOrder();
            var rawGuidData = new byte[s_guidLengthBytes];
            reader.ReadRawBytes(rawGuidData);
            SetupGuid = new Guid(rawGuidData);
            // unchecked keeps a value above int.MaxValue from throwing; for example 0xFFFFFFFF
            // becomes -1.
            MetafileVersion = unchecked((int)reader.Read<uint>());
            var metafileName = reader.ReadAsciiString();
            // On a mismatch MetafileName is left unchanged, which on a fresh record means null;
            // callers must check IsValidMetafileName before using it.
            if (s_metafileNameRegex.IsMatch(metafileName))
            {
                MetafileName = metafileName;
                IsValidMetafileName = true;
            }
            else
            {
                IsValidMetafileName = false;
                if (!s_haveLoggedOccurenceOfInvalidMetafileName)
                {
                    s_haveLoggedOccurenceOfInvalidMetafileName = true;
                    // Logged at most once per process, so later devices with bad names are
                    // rejected silently.
                    Log.Add(Severity.Error, s_source, "Response from Device: '{0}', Serial Number: {1} has reported an invalid metafile name, and will be ignored. There will be no further log entries.", DeviceName, SerialNumber);
                }
            }
        }

        /// <inheritdoc />
        public ushort Id
        {
            get { return RecordId; }
        }

        /// <summary>
        /// Gets a flag indicating whether the metafile name provided by the connected
        /// device is acceptable. This flag is only set when a record is deserialized.
        /// </summary>
        public bool IsValidMetafileName { get; private set; }
    }
}
