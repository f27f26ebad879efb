namespace DordaVio.Toolset.Ethernet.Messages
{
    using System;

    /// <summary>
    /// Describes a record containing the protocol's currently-selected variant.
    /// </summary>
    public class ChpProtocolVariantInfoRecord : IChpProtocolRecord
    {
        /// <summary>
        /// <b> Record ID: 2 </b>
        /// <para>Used to query the protocol's currently-selected variant.</para>
        /// </summary>
        public const ushort RecordId = 2;

        private const int s_variantLengthBytes = 32;

        /// <summary>
        /// Gets or sets the protocol's currently-selected variant.
        /// </summary>
        public string Variant { get; set; }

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

            // A null variant is written as an empty string, so the 32-byte field is always
            // present.
            string variant = Variant ?? string.Empty;

            writer.WriteAsciiString(variant, s_variantLengthBytes);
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

            // Reading always consumes the full 32-byte field, whatever the length of the text.
            Variant = reader.ReadAsciiString(s_variantLengthBytes);
        }
    }
}
