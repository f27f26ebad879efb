using System;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The GetTimeResponse utility message (L1->UI): the device's clock.
    /// </summary>
    public class GetTimeResponseMessage : UtilityMessage
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the time, sent as seconds since Jan 01 1970 like <see cref="SetTimeMessage"/>.
        /// </summary>
        public DateTime Time { get; set; }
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

            writer.Write((int)(Time - DordaVio.Time.UnixEpoch).TotalSeconds);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for this utility message.
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.GetTimeResponse;
        }

        /// <summary>
        /// Determines whether this message is a valid response to a request of the specified 
        /// message type.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>true</c> if this message is a valid response; otherwise, <c>false</c>.</returns>
        public override bool IsResponseFor(UtilityMessageId messageId)
        {
            return messageId == UtilityMessageId.GetTime;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="GetTimeResponseMessage"/>
        /// </summary>
        public GetTimeResponseMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="GetTimeResponseMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public GetTimeResponseMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            Time = DordaVio.Time.UnixEpoch.AddSeconds(reader.Read<int>());
        }
        #endregion
    }
}
