using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// All protocol messages and their entries are records which implement this
    /// interface.
    /// </summary>
    /// <remarks>
    /// For efficiency, a record only serializes (and thus occupies memory for)
    /// the fields which "came up" while setting this record's properties.
    /// For example, if the record has fields A, B, and C, and the only mutator
    /// called was <c>B = 100</c>, then the serialized record will only contain
    /// data for B (4 bytes) plus the secondary header for the entire record.
    /// </remarks>
    public interface IChpProtocolRecord
    {
        /// <summary>
        /// Serializes (writes) the record into the TCP-IP stream.
        /// </summary>
        /// <param name="writer">
        /// Uses a byte stream writer supplied by the system in order to serialize
        /// the message into a byte array
        /// </param>
        void Serialize(ByteStreamWriter writer);

        /// <summary>
        /// Deserializes (reads) the record from the TCP-IP stream and stores the
        /// corresponding local values.
        /// </summary>
        /// <param name="reader">
        /// Uses a byte stream reader supplied by the system to
        /// deserialize an incoming message (of this class type)
        /// </param>
        void Deserialize(ByteStreamReader reader);

        /// <summary>
        /// The protocol for ID for this message. A full list of protocol IDs is
        /// maintained in the MIWG System Interface Document.
        /// </summary>
        ushort Id { get; }
    }
}
