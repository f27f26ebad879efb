using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// A chunk of an outing's logged data, in its logger's data area. Payload: <c>uint TimeRecorded</c> (seconds
    /// after the Unix epoch when the chunk was written), <c>ushort</c> number of parts, then the
    /// <see cref="DataBlock"/> parts one after another. A block that does not fit the rest of a chunk goes on in
    /// the next chunk.
    /// </summary>
    public sealed class OutingDataChunk : Chunk
    {
        private List<DataBlockPart> m_parts = new List<DataBlockPart>();

        internal OutingDataChunk(uint chunkSize, uint chunkIndex, uint initCode, ulong chunkId, uint timeRecorded, IEnumerable<DataBlockPart> parts)
            : base(chunkSize, chunkIndex, initCode, chunkId)
        {
            TimeRecorded = timeRecorded;
            m_parts.AddRange(parts);
        }

        /// <summary>
        /// Reads the data chunk at <paramref name="chunkIndex"/>.
        /// </summary>
        public OutingDataChunk(uint chunkSize, uint chunkIndex, uint initCode, ByteStreamReader reader)
            : base(chunkSize, chunkIndex, initCode, reader)
        {
        }

        /// <summary>
        /// Gets the number of payload bytes a chunk of <paramref name="chunkSize"/> bytes holds after its time
        /// and part count.
        /// </summary>
        internal static int GetCapacity(uint chunkSize) => (int)chunkSize - HeaderSize - 6;

        /// <summary>
        /// Gets the time the chunk was written, in seconds.
        /// </summary>
        public uint TimeRecorded { get; private set; }

        /// <summary>
        /// Gets the number of block parts in the chunk.
        /// </summary>
        public int DataBlockPartsCount => m_parts.Count;

        /// <summary>
        /// Gets the number of channel data block parts in the chunk (a logger writes a channel block a second).
        /// </summary>
        public int ChannelDataBlockPartsCount => m_parts.Count(p => p.BlockType == DataBlockType.Channels);

        /// <summary>
        /// Adds the chunk's parts, from the part at <paramref name="partIndex"/> on, to
        /// <paramref name="block"/> until the block ends. Returns true when the block ended (complete, or
        /// missing data) and the caller should go on with a new block; false when the chunk has no more parts,
        /// leaving an unfinished block to go on in the next chunk.
        /// </summary>
        public bool AddDataToBlock(DataBlock block, ref int partIndex)
        {
            if (block == null)
            {
                throw new ArgumentNullException(nameof(block));
            }

            while (partIndex < m_parts.Count)
            {
                if (block.AddPart(m_parts[partIndex]))
                {
                    ++partIndex;
                }
                if (block.IsComplete || block.IsMissingData)
                {
                    return true;
                }
            }

            return false;
        }

        protected override void ReadPayload(ByteStreamReader reader)
        {
            TimeRecorded = reader.Read<uint>();
            int count = reader.Read<ushort>();
            var parts = new List<DataBlockPart>(count);
            for (int i = 0; i < count; ++i)
            {
                var blockType = (DataBlockType)reader.Read<byte>();
                int loggerNumber = reader.Read<byte>();
                reader.Read<ushort>();
                uint blockSize = reader.Read<uint>();
                uint partOffset = reader.Read<uint>();
                uint partSize = reader.Read<uint>();
                if (partSize > ChunkSize)
                {
                    throw new ArgumentException("The part is larger than the chunk");
                }
                var data = new byte[partSize];
                reader.ReadRawBytes(data);
                parts.Add(new DataBlockPart(blockType, loggerNumber, blockSize, partOffset, data));
            }
            m_parts = parts;
        }

        protected override void WritePayload(ByteStreamWriter writer)
        {
            writer.Write(TimeRecorded);
            writer.Write((ushort)m_parts.Count);
            foreach (DataBlockPart part in m_parts)
            {
                writer.Write((byte)part.BlockType);
                writer.Write((byte)part.LoggerNumber);
                writer.Write((ushort)0);
                writer.Write(part.BlockSize);
                writer.Write(part.PartOffset);
                writer.Write((uint)part.Data.Length);
                writer.WriteRawBytes(part.Data);
            }
        }
    }
}
