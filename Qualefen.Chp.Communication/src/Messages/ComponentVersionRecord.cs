using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery record containing a generic description
    /// of the version of the device's sub-systems.
    /// </summary>
    public class ComponentVersionRecord : IChpProtocolRecord
    {
        /// <summary>
        /// The numeric Id of the record according CHP standards.
        /// </summary>
        public const ushort RecordId = 3;

        private const int s_nameLengthBytes = 32;
        private const int s_versionLengthBytes = 64;

        /// <summary>
        /// The name of the component.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The major version number component.
        /// </summary>
        public int MajorVersion { get; set; }

        /// <summary>
        /// The minor version number component.
        /// </summary>
        public int MinorVersion { get; set; }

        /// <summary>
        /// The build version number component.
        /// </summary>
        public int BuildVersion { get; set; }

        /// <summary>
        /// The patch version number component.
        /// </summary>
        public int PatchVersion { get; set; }

        /// <summary>
        /// An optional description string.
        /// </summary>
        public string Description { get; set; }

        /// <inheritdoc />
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }
            // Layout: 32-byte name, four 4-byte ints, then a 64-byte description, so the body is
            // 32 + 16 + 64 = 112 bytes.
            writer.WriteAsciiString(Name, s_nameLengthBytes);
            writer.Write(MajorVersion);
            writer.Write(MinorVersion);
            writer.Write(BuildVersion);
            writer.Write(PatchVersion);
            // The description reuses the 64-byte version width; changing either constant changes
            // the wire size of this record.
            writer.WriteAsciiString(Description, s_versionLengthBytes);
        }

        /// <inheritdoc />
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }
            Name = reader.ReadAsciiString(s_nameLengthBytes);
            // The four version numbers are read in the same order Serialize writes them; swapping
            // any two silently exchanges their values.
            MajorVersion = reader.Read<int>();
            MinorVersion = reader.Read<int>();
            BuildVersion = reader.Read<int>();
            PatchVersion = reader.Read<int>();
            Description = reader.ReadAsciiString(s_versionLengthBytes);
        }

        /// <inheritdoc />
        public ushort Id 
        {
            get { return RecordId; }
        }
    }
}
