namespace DordaVio.Toolset.Ethernet.Messages
{
    using System;

    /// <summary>
    /// Describes a record containing version information about this protocol and its variant.
    /// </summary>
    public class ChpProtocolVersionInfoRecord : IChpProtocolRecord
    {
        /// <summary>
        /// <b> Record ID: 1 </b>
        /// <para>Used to query version information about this protocol and its variant.</para>
        /// </summary>
        public const ushort RecordId = 1;

        private const int s_versionLengthBytes = 64;

        /// <summary>
        /// Gets or sets the version of the OS.
        /// </summary>
        public string OSVersion { get; set; }

        /// <summary>
        /// Gets or sets the version of the boot code.
        /// </summary>
        public string BootVersion { get; set; }

        /// <summary>
        /// Gets or sets the version of the currently-selected application.
        /// </summary>
        public string ApplicationVersion { get; set; }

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

            // The three strings share one 64-byte width, giving a fixed 192-byte record. Unlike
            // the variant record, null strings are passed straight to the writer.
            writer.WriteAsciiString(OSVersion, s_versionLengthBytes);
            writer.WriteAsciiString(BootVersion, s_versionLengthBytes);
            writer.WriteAsciiString(ApplicationVersion, s_versionLengthBytes);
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

            OSVersion = reader.ReadAsciiString(s_versionLengthBytes);
            BootVersion = reader.ReadAsciiString(s_versionLengthBytes);
            ApplicationVersion = reader.ReadAsciiString(s_versionLengthBytes);
        }
    }
}
