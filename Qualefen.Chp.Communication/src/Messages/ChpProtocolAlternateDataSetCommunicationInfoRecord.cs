namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery record containing the alternate port
    /// that should be used for high speed dataset communications by a Toolset.
    /// </summary>
    public class ChpProtocolAlternateDataSetCommunicationInfoRecord : IChpProtocolRecord
    {
        /// <summary>
        /// The numeric Id of the record according CHP standards.
        /// </summary>
        public const ushort RecordId = 7;

        /// <summary>
        /// The port on which a dataset server is running.
        /// </summary>
        public int Port { get; set; }

        /// <inheritdoc />
        public ushort Id
        {
            get { return RecordId; }
        }

        /// <inheritdoc />
        public void Serialize(DordaVio.ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }
            // The int is truncated to 16 bits by the cast, so a port above 65535 is written modulo
            // 65536 without error.
            writer.WriteIPPortInNetworkByteOrder((ushort)Port);
        }

        /// <inheritdoc />
        public void Deserialize(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }
            // Reads the same two bytes in network byte order that Serialize writes, so the record
            // body is exactly two bytes.
            Port = reader.ReadIPPortFromNetworkByteOrder();
        }
    }
}
