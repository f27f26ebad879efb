using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery record supporting ECU data exchange.
    /// </summary>
    /// <remarks>
    /// This record is only to be sent by own-display CORTEX master instances where the
    /// ECU is directly attached to the system as a network slave.
    /// </remarks>
    public class ECUDeviceRecord : IChpProtocolRecord
    {
        /// <summary>
        /// The numeric Id of the record according CHP standards.
        /// </summary>
        public const ushort RecordId = 5;

        /// <summary>
        /// The TCP port number on which the ECU is serving data.
        /// </summary>
        public int ECUPort { get; set; }

         /// <summary>
        /// The ECU Device Type as reported by the ECU
        /// </summary>
        public uint DeviceType { get; set; }

        /// <summary>
        /// The ECU Map Type as reported by the ECU
        /// </summary>
        public uint MapType { get; set; }

        /// <summary>
        /// True if the ECU Map is valid (Checksum Ok) else false
        /// </summary>
        public bool IsMapOk { get; set; }

          /// <summary>
        /// The ECU Code type as reported by the ECU
        /// </summary>
        public uint CodeType { get; set; }

         /// <summary>
        /// The ECU Code level as reported by the ECU
        /// </summary>
        public uint CodeLevel { get; set; }

         /// <summary>
        /// The ECU Code revision as reported by the ECU
        /// </summary>
        public uint CodeRevision { get; set; }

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
            // The cast truncates ECUPort to 16 bits.
            writer.WriteIPPortInNetworkByteOrder((ushort)ECUPort);
            writer.Write(unchecked(DeviceType));
            writer.Write(unchecked(MapType));
            // The flag is sent as a single byte: 1 for true, 0 for false.
            writer.Write(unchecked((byte)(IsMapOk ? 1 : 0)));
            writer.Write(unchecked(CodeType));
            writer.Write(unchecked(CodeLevel));
            writer.Write(unchecked(CodeRevision));
        }

        /// <inheritdoc />
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }
            ECUPort = reader.ReadIPPortFromNetworkByteOrder();
            DeviceType = reader.Read<uint>();
            MapType = reader.Read<uint>();
            // Only exactly 1 counts as true; any other byte value reads as false.
            IsMapOk = reader.Read<byte>() == 1;
            CodeType = reader.Read<uint>();
            CodeLevel = reader.Read<uint>();
            CodeRevision = reader.Read<uint>();
        }
    }
}
