using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery record containing ECU reset
    /// information from a device supporting discovery.
    /// </summary>
    public class ToolsetECUResetRecord : IChpProtocolRecord
    {
        /// <summary>
        /// The numeric Id of the record according CHP standards.
        /// </summary>
        public const ushort RecordId = 10;

        /// <summary>
        /// The TCP port number on which CORTEX's command facilities are available.
        /// </summary>
        public int CommandPort { get; set; }

        /// <summary>
        /// A indication if the ECU is ready for ECU Reset
        /// </summary>
        public bool ECUReadyForReset { get; set; }

        /// <inheritdoc />
        public ushort Id
        {
            get { return RecordId; }
        }

        /// <inheritdoc />
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }
            // Written in the writer's native order, not network byte order, unlike the ports in
            // other records.
            writer.Write(CommandPort);
            // The body is a 4-byte int followed by a bool; Deserialize must read the same types in
            // the same order.
            writer.Write(ECUReadyForReset);
        }

        /// <inheritdoc />
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }
            CommandPort = reader.Read<int>();
            ECUReadyForReset = reader.Read<bool>();
        }
    }
}
