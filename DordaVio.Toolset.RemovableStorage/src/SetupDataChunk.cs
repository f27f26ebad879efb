using System;
using DordaVio;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// One part of a setup file, in the setup data area. Payload:
    /// <code>
    /// uint FileIndex       index of the file in the header's setup file list
    /// uint TotalFileSize   size of the whole file
    /// uint PartOffset      where the part stands in the file
    /// uint PartSize        bytes of the part that follow
    /// </code>
    /// </summary>
    public sealed class SetupDataChunk : Chunk
    {
        private const int s_partHeaderSize = 16;

        internal SetupDataChunk(uint chunkSize, uint chunkIndex, uint initCode, ulong chunkId, uint fileIndex, uint totalFileSize, uint partOffset, byte[] partData)
            : base(chunkSize, chunkIndex, initCode, chunkId)
        {
            FileIndex = fileIndex;
            TotalFileSize = totalFileSize;
            PartOffset = partOffset;
            PartData = partData;
        }

        /// <summary>
        /// Reads the setup data chunk at <paramref name="chunkIndex"/>.
        /// </summary>
        public SetupDataChunk(uint chunkSize, uint chunkIndex, uint initCode, ByteStreamReader reader)
            : base(chunkSize, chunkIndex, initCode, reader)
        {
        }

        /// <summary>
        /// Gets the number of file bytes a chunk of <paramref name="chunkSize"/> bytes holds.
        /// </summary>
        public static uint GetCapacity(uint chunkSize) => chunkSize - HeaderSize - s_partHeaderSize;

        /// <summary>
        /// Gets the index of the file in the header's setup file list.
        /// </summary>
        public uint FileIndex { get; private set; }

        /// <summary>
        /// Gets the size of the whole file.
        /// </summary>
        public uint TotalFileSize { get; private set; }

        /// <summary>
        /// Gets the offset of the part in the file.
        /// </summary>
        public uint PartOffset { get; private set; }

        /// <summary>
        /// Gets the size of the part.
        /// </summary>
        public uint PartSize => (uint)PartData.Length;

        /// <summary>
        /// Gets the bytes of the part.
        /// </summary>
        public byte[] PartData { get; private set; } = new byte[0];

        protected override void ReadPayload(ByteStreamReader reader)
        {
            FileIndex = reader.Read<uint>();
            TotalFileSize = reader.Read<uint>();
            PartOffset = reader.Read<uint>();
            uint partSize = reader.Read<uint>();
            if (partSize > GetCapacity(ChunkSize))
            {
                throw new ArgumentException("The part is larger than the chunk");
            }
            PartData = new byte[partSize];
            reader.ReadRawBytes(PartData);
        }

        protected override void WritePayload(ByteStreamWriter writer)
        {
            writer.Write(FileIndex);
            writer.Write(TotalFileSize);
            writer.Write(PartOffset);
            writer.Write(PartSize);
            writer.WriteRawBytes(PartData);
        }
    }
}
