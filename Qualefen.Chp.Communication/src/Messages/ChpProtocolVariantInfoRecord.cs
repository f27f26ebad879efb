using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery record containing the variant string
    /// that can be used to select meta-files from a reduced set based on some text.
    /// </summary>
    public class ChpProtocolVariantInfoRecord : IChpProtocolRecord
    {
        /// <summary>
        /// The numeric Id of the record according CHP standards.
        /// </summary>
        public const ushort RecordId = 2;

        private const int s_variantLengthBytes = 32;

        /// <summary>
        /// The variant identifier of the device.
        /// </summary>
        public string Variant { get; set; }

        /// <inheritdoc />
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }
            // A null Variant is written as an empty string padded to the fixed 32-byte field
            // instead of being passed on as null.
            writer.WriteAsciiString(Variant ?? string.Empty, s_variantLengthBytes);
        }

        /// <inheritdoc />
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }
            // The field is always 32 bytes on the wire, so the record body has a fixed size that
            // DiscoveryResponseMessage checks against the declared length.
            Variant = reader.ReadAsciiString(s_variantLengthBytes);
        }

        /// <inheritdoc />
        public ushort Id
        {
            get { return RecordId; }
        }
    }
}
