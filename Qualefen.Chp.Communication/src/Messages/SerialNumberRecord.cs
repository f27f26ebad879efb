using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery record containing serial number from a device supporting
    /// discovery.
    /// </summary>
    public class SerialNumberRecord : IChpProtocolRecord
    {
        /// <summary>
        /// The numeric Id of the record according CHP standards.
        /// </summary>
        public const ushort RecordId = 9;

        /// <inheritdoc />
        public ushort Id
        {
            get { return RecordId; }
        }

        /// <summary>
        /// Gets or sets the device serial number.
        /// </summary>      
        public int SerialNumber { get; set; }

        /// <inheritdoc />
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }
            // A 4-byte body; a declared length other than 8 (including the header) makes the
            // response invalid.
            SerialNumber = reader.Read<int>();
        }

        /// <inheritdoc />
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }
            writer.Write(SerialNumber);
        }
    }
}
