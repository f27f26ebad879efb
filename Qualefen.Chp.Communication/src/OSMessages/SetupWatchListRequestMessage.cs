using System;
using System.Collections.ObjectModel;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The SetupWatchListRequest utility message (UI->L1)
    /// </summary>
    public class SetupWatchListRequestMessage : UtilityMessage
    {
        #region Private Constants
        /// <summary>
        /// The number of bytes in channel name strings (i.e. the size of the strings in the serialized message)).
        /// </summary>
        private const int s_channelNameLengthBytes = 32;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the 'cookie'.
        /// This is a value returned in the WatchDataResponse message.
        /// </summary>
        public uint Cookie { get; set; }

        /// <summary>
        /// Gets the collection of outing channel name strings that specifies 
        /// which outing channels to stream.
        /// </summary>
        public Collection<string> Channels { get; } = new Collection<string>();
        #endregion

        #region Protected Methods
        /// <summary>
        /// Serializes the body of the message to an output stream.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            // Layout: cookie, channel count, then one 32-byte name per channel. Two channels give
            // 4 + 4 + 64 = 72 bytes.
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // The cookie is echoed in WatchDataResponse, so the sender can match returned data to
            // this list.
            writer.Write(Cookie);
            writer.Write((uint)Channels.Count);

            foreach (string channel in Channels)
            {
                // Each name is written at a fixed 32-byte width, keeping every field at a known
                // offset.
                writer.WriteAsciiString(channel, s_channelNameLengthBytes);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for SetupWatchListRequest Utility message (0x0A).
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            // The plain watch list. The alternate list uses its own id with the same layout.
            return UtilityMessageId.SetupWatchListRequest;
        }

        /// <summary>
        /// This message type is not a valid response to a request of the specified 
        /// message type.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>False</c> in all cases since this message is not a response.</returns>
        public override bool IsResponseFor(UtilityMessageId messageId)
        {
            return false;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="SetupWatchListRequestMessage"/>
        /// </summary>
        public SetupWatchListRequestMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="SetupWatchListRequestMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public SetupWatchListRequestMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // The read order must match SerializeBody exactly.
            Cookie = reader.Read<uint>();
            uint numberOfChannels = reader.Read<uint>();

            // The count is trusted from the wire. Each pass consumes 32 bytes from the reader.
            for (int i = 0; i < numberOfChannels; i++)
            {
                Channels.Add(reader.ReadAsciiString(s_channelNameLengthBytes));
            }
        }

        #endregion
    }
}
