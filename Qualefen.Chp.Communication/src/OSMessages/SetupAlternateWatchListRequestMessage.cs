using System;
using System.Collections.ObjectModel;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The SetupAlternateWatchListRequest utility message (UI->L1)
    /// </summary>
    public class SetupAlternateWatchListRequestMessage : UtilityMessage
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
        /// This is a value returned in the AlternateWatchDataResponse message.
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
            // Layout: cookie, channel count, then one 32-byte name per channel. For 3 channels the
            // body is 4 + 4 + 96 = 104 bytes.
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.Write(Cookie);
            // The count precedes the names so the reader knows how many fixed-width fields follow.
            writer.Write((uint)Channels.Count);

            foreach (string channel in Channels)
            {
                // Each name takes exactly 32 bytes, so the reader can step through them without
                // delimiters.
                writer.WriteAsciiString(channel, s_channelNameLengthBytes);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for SetupAlternateWatchListRequest Utility message (0x0C).
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            // This id differs from the plain watch-list request even though the body layout is the
            // same.
            return UtilityMessageId.SetupAlternateWatchListRequest;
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
        /// Creates a new <see cref="SetupAlternateWatchListRequestMessage"/>
        /// </summary>
        public SetupAlternateWatchListRequestMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="SetupAlternateWatchListRequestMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public SetupAlternateWatchListRequestMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // Read order mirrors SerializeBody: cookie, count, then names.
            Cookie = reader.Read<uint>();
            uint numberOfChannels = reader.Read<uint>();

            // The count comes from the wire unchecked, so a large value keeps reading names until
            // the reader runs out of data.
            for (int i = 0; i < numberOfChannels; i++)
            {
                Channels.Add(reader.ReadAsciiString(s_channelNameLengthBytes));
            }
        }

        #endregion
    }
}
