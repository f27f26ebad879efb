using System;
using DordaVio;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// The record a logger writes when it starts storing the files of a setup, in the setup record area.
    /// Payload: <c>byte[16] SetupId, ulong FirstSetupDataChunkId</c> (the id of the setup's first setup data chunk).
    /// </summary>
    public sealed class SetupRecordChunk : Chunk
    {
        internal SetupRecordChunk(uint chunkSize, uint chunkIndex, uint initCode, ulong chunkId, Guid setupId, ulong firstSetupDataChunkId)
            : base(chunkSize, chunkIndex, initCode, chunkId)
        {
            SetupId = setupId;
            FirstSetupDataChunkId = firstSetupDataChunkId;
        }

        /// <summary>
        /// Reads the setup record at <paramref name="chunkIndex"/>.
        /// </summary>
        public SetupRecordChunk(uint chunkSize, uint chunkIndex, uint initCode, ByteStreamReader reader)
            : base(chunkSize, chunkIndex, initCode, reader)
        {
        }

        /// <summary>
        /// Gets the setup identifier.
        /// </summary>
        public Guid SetupId { get; private set; }

        /// <summary>
        /// Gets the id of the first setup data chunk of the setup.
        /// </summary>
        public ulong FirstSetupDataChunkId { get; private set; }

        protected override void ReadPayload(ByteStreamReader reader)
        {
            var guid = new byte[16];
            reader.ReadRawBytes(guid);
            SetupId = new Guid(guid);
            FirstSetupDataChunkId = reader.Read<ulong>();
        }

        protected override void WritePayload(ByteStreamWriter writer)
        {
            writer.WriteRawBytes(SetupId.ToByteArray());
            writer.Write(FirstSetupDataChunkId);
        }
    }
}
