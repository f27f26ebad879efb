using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery record containing the source control
    /// version labels that can be used to identify the system running on the device.
    /// </summary>
    public class ChpProtocolVersionInfoRecord : IChpProtocolRecord
    {
        /// <summary>
        /// The numeric Id of the record according CHP standards.
        /// </summary>
        public const ushort RecordId = 1;

        private const int s_versionLengthBytes = 64;

        /// <summary>
        /// The OS version on the device.
        /// </summary>
        public string OSVersion { get; set; }

        /// <summary>
        /// The boot loader version on the device.
        /// </summary>
        public string BootVersion { get; set; }

        /// <summary>
        /// The application version on the device.
        /// </summary>
        public string ApplicationVersion { get; set; }

        /// <inheritdoc />
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }
            // Three fixed 64-byte fields in this order (OS, boot, application), 192 bytes in all;
            // the order must match Deserialize.
            writer.WriteAsciiString(OSVersion, s_versionLengthBytes);
            writer.WriteAsciiString(BootVersion, s_versionLengthBytes);
            writer.WriteAsciiString(ApplicationVersion, s_versionLengthBytes);
        }

        /// <inheritdoc />
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }
            OSVersion = reader.ReadAsciiString(s_versionLengthBytes);
            BootVersion = reader.ReadAsciiString(s_versionLengthBytes);
            ApplicationVersion = reader.ReadAsciiString(s_versionLengthBytes);
        }

        /// <inheritdoc />
        public ushort Id
        {
            get { return RecordId; }
        }
    }
}
