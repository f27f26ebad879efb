namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    /// <summary>
    /// This message is a special purpose 'response' message. It is returned back to
    /// any searching parties if their search request could not be dealt with by the
    /// target device - usually because it does not recognise the message command that
    /// was specified, or the message could not be deserialized for some other reason.
    /// </summary>
    public class UnknownResponseMessage : OffloadMessage
    {
        #region OffloadMessage

        /// <summary>
        /// The body is empty, so the whole message is just the header and its length equals the
        /// header length.
        /// </summary>
        protected override void SerializeBody(ByteWriter writer)
        {
            //
            // As all other information is encapsulated in the header, there is
            // no need to serialize any additional data
            //
        }

        /// <summary>
        /// Reads nothing, so Deserialize passes only when the received length matches the header
        /// length exactly.
        /// </summary>
        protected override void DeserializeBody(ByteReader reader)
        {
            //
            // As all other information is encapsulated in the header, there is
            // no need to deserialize any additional data
            //
        }

        protected override string Command
        {
            get { return CommandToken; }
        }
        #endregion

        #region Public properties
        // This is the command string that comes after the 4 byte length field
        public const string CommandToken = "UNKNOWN RESPONSE\n";
        #endregion
    }
}
