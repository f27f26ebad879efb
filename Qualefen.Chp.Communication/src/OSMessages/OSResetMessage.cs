using System;
using Qualefen.Chp.Communication.Properties;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// Represents a Reset message: the bare reset command code with no body.
    /// <para>This message has no associated response message.</para>
    /// </summary>
    public sealed class OSResetMessage : OSUdpMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OSResetMessage"/> class.
        /// </summary>
        public OSResetMessage()
            : base(Resources.DisplayName_OSResetMessage)
        {
        }

        /// <summary>
        /// Encodes the message into the specified <see cref="ByteStreamWriter"/>.
        /// </summary>
        /// <param name="writer">The writer to encode the message into.</param>
        public override void EncodeMessage(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // The body is only the 4-byte command identifier.
            writer.Write((uint)UtilityMessageId.ResetRequest);
        }
    }
}
