using System;
using System.IO;
using System.IO.Hashing;
using DordaVio;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// One fixed-size chunk of a removable storage (.rlu) file. Chunk <c>n</c> starts at byte
    /// <c>n * ChunkSize</c> and begins with a common header, all values little-endian:
    /// <code>
    /// 0  uint  Checksum  CRC-32 of bytes 4 to ChunkSize-1
    /// 4  uint  InitCode  the init code of the file the chunk was written for
    /// 8  ulong ChunkId   the running number of the chunk within its area of the file
    /// 16 ...   payload of the chunk type, the rest of the chunk zero
    /// </code>
    /// An area of N chunks is a ring: the chunk with id <c>i</c> stands at the area's slot <c>i % N</c>.
    /// </summary>
    public class Chunk
    {
        /// <summary>
        /// The size of the common header in bytes.
        /// </summary>
        protected const int HeaderSize = 16;

        /// <summary>
        /// Creates a chunk to write.
        /// </summary>
        internal Chunk(uint chunkSize, uint chunkIndex, uint initCode, ulong chunkId)
        {
            ChunkSize = chunkSize;
            ChunkIndex = chunkIndex;
            InitCode = initCode;
            ChunkId = chunkId;
            IsChecksumValid = true;
        }

        /// <summary>
        /// Reads the chunk at <paramref name="chunkIndex"/>. The payload is read only when the checksum holds and
        /// the chunk carries <paramref name="initCode"/>; a chunk past the end of the file, or whose payload does
        /// not parse, is not valid.
        /// </summary>
        public Chunk(uint chunkSize, uint chunkIndex, uint initCode, ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            ChunkSize = chunkSize;
            ChunkIndex = chunkIndex;

            long position = (long)chunkIndex * chunkSize;
            if (position + chunkSize > reader.Stream.Length)
            {
                return;
            }

            var data = new byte[chunkSize];
            reader.Stream.Position = position;
            reader.ReadRawBytes(data);

            InitCode = BitConverter.ToUInt32(data, 4);
            ChunkId = BitConverter.ToUInt64(data, 8);
            IsChecksumValid = BitConverter.ToUInt32(data, 0) == ComputeChecksum(data);

            if (IsChecksumValid && InitCode == initCode)
            {
                try
                {
                    using (var payload = new MemoryStream(data, HeaderSize, data.Length - HeaderSize, false))
                    {
                        ReadPayload(new ByteStreamReader(payload, self_managed: true));
                    }
                }
                catch (EndOfStreamException)
                {
                    IsChecksumValid = false;
                }
                catch (ArgumentException)
                {
                    IsChecksumValid = false;
                }
                catch (OverflowException)
                {
                    IsChecksumValid = false;
                }
            }
        }

        /// <summary>
        /// Gets the chunk size in bytes.
        /// </summary>
        public uint ChunkSize { get; }

        /// <summary>
        /// Gets the index of the chunk in the file.
        /// </summary>
        public uint ChunkIndex { get; }

        /// <summary>
        /// Gets the init code the chunk was written with.
        /// </summary>
        public uint InitCode { get; }

        /// <summary>
        /// Gets the running number of the chunk within its area.
        /// </summary>
        public ulong ChunkId { get; }

        /// <summary>
        /// Gets a value indicating whether the chunk's checksum holds (and its payload parsed).
        /// </summary>
        public bool IsChecksumValid { get; private set; }

        /// <summary>
        /// Reads the type's payload, which starts after the common header.
        /// </summary>
        protected virtual void ReadPayload(ByteStreamReader reader)
        {
        }

        /// <summary>
        /// Writes the type's payload, at most <see cref="ChunkSize"/> less the header size.
        /// </summary>
        protected virtual void WritePayload(ByteStreamWriter writer)
        {
        }

        /// <summary>
        /// Writes the chunk at its place in the stream of <paramref name="writer"/>.
        /// </summary>
        public void Write(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            var data = new byte[ChunkSize];
            using (var payload = new MemoryStream(data, HeaderSize, data.Length - HeaderSize, true))
            {
                WritePayload(new ByteStreamWriter(payload, self_managed: true));
            }

            BitConverter.GetBytes(InitCode).CopyTo(data, 4);
            BitConverter.GetBytes(ChunkId).CopyTo(data, 8);
            BitConverter.GetBytes(ComputeChecksum(data)).CopyTo(data, 0);

            writer.Stream.Position = (long)ChunkIndex * ChunkSize;
            writer.WriteRawBytes(data);
        }

        /// <summary>
        /// Finds the lowest and highest ids of the valid chunks of an area (indices
        /// <paramref name="firstChunkIndex"/> to <paramref name="lastChunkIndex"/> inclusive). A chunk counts when
        /// its checksum holds, it carries <paramref name="initCode"/> and its id belongs to its slot. With no
        /// valid chunk both ids are 0.
        /// </summary>
        public static void GetChunkIdRange(uint chunkSize, uint initCode, ByteStreamReader reader, uint firstChunkIndex, uint lastChunkIndex,
                                           out ulong firstChunkId, out ulong lastChunkId)
        {
            bool found = false;
            firstChunkId = 0;
            lastChunkId = 0;
            ulong count = (ulong)lastChunkIndex - firstChunkIndex + 1;

            for (uint index = firstChunkIndex; index <= lastChunkIndex && index >= firstChunkIndex; ++index)
            {
                var chunk = new Chunk(chunkSize, index, initCode, reader);
                if (chunk.IsChecksumValid && chunk.InitCode == initCode && chunk.ChunkId % count == index - firstChunkIndex)
                {
                    if (!found || chunk.ChunkId < firstChunkId)
                    {
                        firstChunkId = chunk.ChunkId;
                    }
                    if (!found || chunk.ChunkId > lastChunkId)
                    {
                        lastChunkId = chunk.ChunkId;
                    }
                    found = true;
                }
            }
        }

        private static uint ComputeChecksum(byte[] data)
        {
            return Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, 4, data.Length - 4));
        }
    }
}
