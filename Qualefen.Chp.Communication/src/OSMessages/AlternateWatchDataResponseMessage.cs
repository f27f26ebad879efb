using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The AlternateWatchDataResponse utility message (L1->UI): a <see cref="WatchDataResponseMessage"/>
    /// for the alternate watch list, carrying the cookie of the SetupAlternateWatchListRequest.
    /// </summary>
    public class AlternateWatchDataResponseMessage : WatchDataResponseMessage
    {
        /// <summary>
        /// Creates a new <see cref="AlternateWatchDataResponseMessage"/>
        /// </summary>
        public AlternateWatchDataResponseMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="AlternateWatchDataResponseMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        public AlternateWatchDataResponseMessage(ByteStreamReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Gets the 32-bit message ID for AlternateWatchDataResponse Utility message.
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.AlternateWatchDataResponseMessage;
        }

        /// <summary>
        /// Only an AlternateWatchRequest may be answered by this message.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>true</c> if this message is a valid response; otherwise, <c>false</c>.</returns>
        public override bool IsResponseFor(UtilityMessageId messageId)
        {
            return messageId == UtilityMessageId.AlternateWatchRequestMessage;
        }
    }
}
