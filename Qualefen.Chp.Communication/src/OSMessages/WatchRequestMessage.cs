using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The WatchRequest utility message (UI->L1).
    /// </summary>
    public class WatchRequestMessage : UtilityMessage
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
        /// Gets the 32-bit message ID for WatchRequest Utility message (0x0D).
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            // The request has no body, and the reply is a WatchDataResponse carrying the cookie.
            return UtilityMessageId.WatchRequestMessage;
        }

        /// <summary>
        /// This message type is not a valid response to a request of the specified 
        /// message type.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>False</c> in all cases since this message is not a response.</returns>
        public override bool IsResponseFor(UtilityMessageId messageId)
        {
            // A watch request is never treated as a reply.
            return false;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="WatchRequestMessage"/>
        /// </summary>
        public WatchRequestMessage()
        {
        }

        #endregion
    }
}
