using System;
using System.IO;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The WatchDataResponse utility message (L1->UI)
    /// </summary>
    public class WatchDataResponseMessage : UtilityMessage
    {
        #region Private Constants
        /// <summary>
        /// The number of bytes read from the wire at a time when reading the sample data.
        /// </summary>
        private const int s_readChunkSize = 4096;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the 'cookie'.
        /// This should be the same value that was provided in the SetupWatchListRequest message.
        /// </summary>
        public uint Cookie { get; set; }

        /// <summary>
        /// Gets the number of samples in this message.
        /// </summary>
        public int Count
        {
            get
            {
                if (Data == null)
                {
                    return 0;
                }
                // Four bytes per sample, so 10 bytes gives 2 and the trailing 2 bytes are not
                // counted.
                return Data.Length / 4;
            }
        }

        /// <summary>
        /// Gets or sets the actual data of the watch list in a binary form, 
        /// the layout of which corresponds to the watch list layout of the 
        /// outing library.
        /// </summary>
        public byte[] Data { get; set; }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Serializes the body of the message to an output stream.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // Layout: cookie, sample count, then 4 bytes per sample of raw data.
            writer.Write(Cookie);

            if (Data != null)
            {
                // Each channel is 4 bytes so we divide by 4, rounding up: a length that is not a
                // multiple of 4 is padded with zero bytes to the next word, so the stream agrees
                // with its own count.
                uint numSamplesPerChannel = (uint)((Data.Length + 3L) / 4);
                writer.Write(numSamplesPerChannel);
                // Raw bytes are written unconverted, in the outing library's watch-list layout.
                writer.WriteRawBytes(Data);
                writer.WriteRawBytes(new byte[numSamplesPerChannel * 4L - Data.Length]);
            }
            else
            {
                // Null data so we provide an empty watch list.
                writer.Write(0u);
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for WatchDataResponse Utility message (0x0E).
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.WatchDataResponseMessage;
        }

        /// <summary>
        /// Determines whether this message is a valid response to a request of the specified 
        /// message type.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>true</c> if this message is a valid response; otherwise, <c>false</c>.</returns>
        public override bool IsResponseFor(UtilityMessageId messageId)
        {
            // Only a WatchRequest may be answered by this message.
            return messageId == UtilityMessageId.WatchRequestMessage;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="WatchDataResponseMessage"/>
        /// </summary>
        public WatchDataResponseMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="WatchDataResponseMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public WatchDataResponseMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // The cookie should match the SetupWatchListRequest that produced this data.
            Cookie = reader.Read<uint>();
            uint numSamplesPerChannel = reader.Read<uint>();

            // Each channel is 4 bytes so we multiply by 4.
            long length = (long)numSamplesPerChannel * 4;
            // The long multiply avoids uint overflow: 0x40000000 samples give 4294967296 bytes,
            // which is rejected here. The factory turns this exception into null.
            if (length > int.MaxValue)
            {
                throw new InvalidDataException("Watch data sample count is out of range.");
            }

            // Read the raw data from the wire, growing the buffer only as data is actually read.
            using (var buffer = new MemoryStream())
            {
                long remaining = length;
                // Reading in chunks of at most 4096 bytes means a large claimed count only grows
                // the buffer as bytes actually arrive, instead of allocating everything up front.
                byte[] chunk = new byte[(int)Math.Min(remaining, s_readChunkSize)];
                while (remaining > 0)
                {
                    int count = (int)Math.Min(remaining, s_readChunkSize);
                    // Only the last, shorter chunk needs a new array. 10000 bytes are read as 4096
                    // + 4096 + 1808.
                    if (chunk.Length != count)
                    {
                        chunk = new byte[count];
                    }

                    reader.ReadRawBytes(chunk);
                    buffer.Write(chunk, 0, count);
                    remaining -= count;
                }

                // A count of zero leaves Data as an empty array, not null.
                Data = buffer.ToArray();
            }
        }

        #endregion
    }
}
