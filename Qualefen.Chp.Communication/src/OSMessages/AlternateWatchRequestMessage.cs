namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The AlternateWatchRequest utility message (UI->L1): a <see cref="WatchRequestMessage"/> for
    /// the alternate watch list.
    /// </summary>
    public class AlternateWatchRequestMessage : WatchRequestMessage
    {
        /// <summary>
        /// Gets the 32-bit message ID for AlternateWatchRequest Utility message.
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.AlternateWatchRequestMessage;
        }
    }
}
