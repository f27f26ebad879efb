using System;
using DordaVio;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// The record a logger writes when it starts an outing, in its logger's outing record area. Payload:
    /// <code>
    /// uint     Flags                    (OutingFlags)
    /// ulong    FirstLoggedDataChunkId   id of the logger's first data chunk of the outing
    /// char[32] DeviceName               ASCII, null padded
    /// uint     SerialNumber
    /// uint     OutingNumber
    /// uint     CreationTime             seconds after the Unix epoch
    /// byte[16] SetupGuid
    /// </code>
    /// </summary>
    public sealed class OutingRecordChunk : Chunk
    {
        private const int s_deviceNameLength = 32;

        internal OutingRecordChunk(uint chunkSize, uint chunkIndex, uint initCode, ulong chunkId, ulong firstLoggedDataChunkId,
                                   string deviceName, uint serialNumber, OutingRecordInformation outingInfo)
            : base(chunkSize, chunkIndex, initCode, chunkId)
        {
            FirstLoggedDataChunkId = firstLoggedDataChunkId;
            DeviceName = deviceName;
            SerialNumber = serialNumber;
            OutingInfo = outingInfo;
        }

        /// <summary>
        /// Reads the outing record at <paramref name="chunkIndex"/>.
        /// </summary>
        public OutingRecordChunk(uint chunkSize, uint chunkIndex, uint initCode, ByteStreamReader reader)
            : base(chunkSize, chunkIndex, initCode, reader)
        {
        }

        /// <summary>
        /// Gets the outing's flags.
        /// </summary>
        public OutingFlags Flags { get; private set; }

        /// <summary>
        /// Gets the id of the first data chunk of the outing.
        /// </summary>
        public ulong FirstLoggedDataChunkId { get; private set; }

        /// <summary>
        /// Gets the name of the logging device.
        /// </summary>
        public string DeviceName { get; private set; }

        /// <summary>
        /// Gets the serial number of the logging device.
        /// </summary>
        public uint SerialNumber { get; private set; }

        /// <summary>
        /// Gets the outing details.
        /// </summary>
        public OutingRecordInformation OutingInfo { get; private set; } = new OutingRecordInformation();

        /// <summary>
        /// Sets the deletion flag; the chunk must then be written back to the file.
        /// </summary>
        public void MarkForDeletion()
        {
            Flags |= OutingFlags.MarkedForDeletion;
        }

        protected override void ReadPayload(ByteStreamReader reader)
        {
            Flags = (OutingFlags)reader.Read<uint>();
            FirstLoggedDataChunkId = reader.Read<ulong>();
            DeviceName = reader.ReadAsciiString(s_deviceNameLength);
            SerialNumber = reader.Read<uint>();
            OutingInfo.OutingNumber = reader.Read<uint>();
            OutingInfo.CreationTime = reader.Read<uint>();
            var guid = new byte[16];
            reader.ReadRawBytes(guid);
            OutingInfo.SetupGuid = new Guid(guid);
        }

        protected override void WritePayload(ByteStreamWriter writer)
        {
            writer.Write((uint)Flags);
            writer.Write(FirstLoggedDataChunkId);
            writer.WriteAsciiString(DeviceName, s_deviceNameLength);
            writer.Write(SerialNumber);
            writer.Write(OutingInfo.OutingNumber);
            writer.Write(OutingInfo.CreationTime);
            writer.WriteRawBytes(OutingInfo.SetupGuid.ToByteArray());
        }
    }
}
