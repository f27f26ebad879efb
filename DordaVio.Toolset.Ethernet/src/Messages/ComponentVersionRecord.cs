namespace DordaVio.Toolset.Ethernet.Messages
{
    using System;

    /// <summary>
    /// Describes a record containing information about a CHP-compliant component.
    /// </summary>
    public class ComponentVersionRecord : IChpProtocolRecord
    {
        /// <summary>
        /// <b> Record ID: 3 </b>
        /// <para>Used to query detailed information about a CHP component.</para>
        /// </summary>
        public const ushort RecordId = 3;

        /// <summary>
        /// Fixed field widths keep the record at a constant size: 32 + 4×4 + 64 = 112 bytes.
        /// </summary>
        private const int s_nameLengthBytes = 32;
        private const int s_versionLengthBytes = 64;

        /// <summary>
        /// Gets or sets the name of this component.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the major version of this component.
        /// </summary>
        public int MajorVersion { get; set; }

        /// <summary>
        /// Gets or sets the minor version of this component.
        /// </summary>
        public int MinorVersion { get; set; }

        /// <summary>
        /// Gets or sets the build version of this component.
        /// </summary>
        public int BuildVersion { get; set; }

        /// <summary>
        /// Gets or sets the patch version of this component.
        /// </summary>
        public int PatchVersion { get; set; }

        /// <summary>
        /// Gets or sets the description of this component.
        /// </summary>
        public string Description { get; set; }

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

            // The field order here must match Deserialize exactly, because the record has no field
            // tags.
            writer.WriteAsciiString(Name, s_nameLengthBytes);
            writer.Write(MajorVersion);
            writer.Write(MinorVersion);
            writer.Write(BuildVersion);
            writer.Write(PatchVersion);
            // The description is written into the 64-byte field named for the version length.
            writer.WriteAsciiString(Description, s_versionLengthBytes);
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

            Name = reader.ReadAsciiString(s_nameLengthBytes);
            MajorVersion = reader.Read<int>();
            MinorVersion = reader.Read<int>();
            BuildVersion = reader.Read<int>();
            PatchVersion = reader.Read<int>();
            Description = reader.ReadAsciiString(s_versionLengthBytes);
        }
    }
}
