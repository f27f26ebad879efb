using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The GetTime utility message (UI->L1), answered by a <see cref="GetTimeResponseMessage"/>.
    /// </summary>
    public class GetTimeMessage : UtilityMessage
    {
        #region Protected Methods
        /// <summary>
        /// This message has no body so we don't serialize anything.
        /// </summary>
        /// <param name="writer">The writer for serializing data to the underlying stream.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for this utility message.
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.GetTime;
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
    }
}
