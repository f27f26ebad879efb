using System;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The GetResetTimeResponse utility message (L1->UI): the time of the device's last reset.
    /// </summary>
    public class GetResetTimeResponseMessage : UtilityMessage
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
            return UtilityMessageId.GetResetTimeResponse;
        }

        /// <summary>
        /// Determines whether this message is a valid response to a request of the specified 
        /// message type.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>true</c> if this message is a valid response; otherwise, <c>false</c>.</returns>
        public override bool IsResponseFor(UtilityMessageId messageId)
        {
            return messageId == UtilityMessageId.GetResetTime;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="GetResetTimeResponseMessage"/>
        /// </summary>
        public GetResetTimeResponseMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="GetResetTimeResponseMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public GetResetTimeResponseMessage(ByteStreamReader reader)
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
