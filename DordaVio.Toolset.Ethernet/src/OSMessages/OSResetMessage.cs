namespace DordaVio.Toolset.Ethernet.OSMessages
{
    using System;
    using Properties;

    /// <summary>
    /// Represents a Reset message.
    /// <para>This message has no associated response message.</para>
    /// </summary>
    internal class OSResetMessage : OSUdpMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OSResetMessage"/> class.
        /// </summary>
        public OSResetMessage()
            : base(Resources.DisplayName_OSResetMessage)
        {
        }

        /// <summary>
        /// Encodes the message into the specified <see cref="ByteWriter"/>.
        /// </summary>
        /// <param name="writer">The writer to encode the message into.</param>
        public override void EncodeMessage(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // The body is only the 4-byte command identifier. No response is decoded, because this
            // message has none.
            const int MessageId = (int)OSCommand.Reset;
            writer.Write((UInt32)MessageId);
        }
    }
}
