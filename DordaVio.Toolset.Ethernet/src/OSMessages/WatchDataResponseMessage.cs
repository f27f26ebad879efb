/*
 * Reads and writes a watch-data response made of a 32-bit cookie, a 32-bit count of four-byte
 * words, and then that many words of raw bytes. The reader constructor turns the count into a byte
 * length and reads the block in chunks. SerializeBody writes the same layout, rounding the length
 * up to whole words and padding with zeros.
 */
#region Using Directives

using DordaVio;
using System;
using System.IO;

#endregion

namespace DordaVio.Toolset.Ethernet.OSMessages
{
    /// <summary>
    /// Represents an WatchDataResponse message
    /// </summary>
    /// <seealso cref="DordaVio.Toolset.Ethernet.UtilityMessage" />
    public class WatchDataResponseMessage : UtilityMessage
    {
        public WatchDataResponseMessage()
            : base()
        {
        }

        public WatchDataResponseMessage(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            this.Cookie = reader.Read<UInt32>();

            UInt32 dataLength = reader.Read<UInt32>();

            // The count is widened to long before it is multiplied, so even the largest UInt32
            // count gives a correct byte length without overflow. A count of 3 reads 12 bytes.
            this.Data = ReadDataBlock(reader, (long)dataLength * 4);
        }

        private static Byte[] ReadDataBlock(ByteReader reader, long byteCount)
        {
            const int ChunkSize = 64 * 1024;

            using (MemoryStream buffer = new MemoryStream())
            {
                long remaining = byteCount;
                while (remaining > 0)
                {
                    // Min caps each chunk at 64 KB, which keeps the int cast in range. A
                    // 150000-byte block is read as 65536, 65536 and 18928 bytes.
                    Byte[] chunk = new Byte[(int)Math.Min(remaining, ChunkSize)];
                    reader.ReadRawBytes(chunk);
                    buffer.Write(chunk, 0, chunk.Length);
                    remaining -= chunk.Length;
                }

                return buffer.ToArray();
            }
        }

        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.Write(this.Cookie);

            if (this.Data != null)
            {
                // The count is in words, so a block whose length is not a multiple of four is
                // padded with zero bytes up to the next word (a 10-byte block sends a count of 3).
                UInt32 dataCount = (UInt32)(((long)this.Data.Length + 3) / 4);

                writer.Write(dataCount);

                writer.WriteRawBytes(this.Data);

                // For a 10-byte block the count is 3, so 12 - 10 = 2 zero bytes follow the data.
                int padding = (int)((long)dataCount * 4 - this.Data.Length);
                if (padding > 0)
                {
                    writer.WriteRawBytes(new Byte[padding]);
                }
            }
            else
            {
                // A null block goes out as a zero count with no bytes, the same as an empty array.
                writer.Write((UInt32)0);
            }
        }

        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.WatchDataResponseMessage;
        }

        public UInt32 Cookie
        {
            get;
            set;
        }

        public int Count
        {
            get
            {
                if (this.Data == null)
                {
                    return 0;
                }

                // Integer division drops any partial word, so a 10-byte block reports 2 here even
                // though serialization sends 3.
                int count = this.Data.Length / 4;
                return count;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public Byte[] Data
        {
            get;
            set;
        }
    }
}
