/*
 * Adapts the library's UDP message base class for subclasses that encode through a ByteWriter. The
 * public ByteStreamWriter overload wraps the given writer's stream and endianness in a new
 * ByteWriter and passes it to the abstract overload that subclasses implement. DecodeResponse
 * reads one reply and reports success only when the reply is an acknowledgement carrying an OK
 * error code.
 */
using System;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using DordaVio;

namespace DordaVio.Toolset.Ethernet.OSMessages
{
    [Obsolete("This class is obsolete. Use OSUdpMessage class from Qualefen.Chp.Communication.OSMessages")]
    public abstract class OSUdpMessage : Qualefen.Chp.Communication.OSMessages.OSUdpMessage
    {
        #region Constructors

        [Obsolete("Use the constructor that supplies a display name for the message")]
        protected OSUdpMessage()
        {
        }

        protected OSUdpMessage(string displayName)
            : base(displayName)
        {
        }

        #endregion Constructors

        #region Methods

        protected abstract void EncodeMessage(ByteWriter writer);

        public override void EncodeMessage(ByteStreamWriter writer)
        {
            var byteWriter = new ByteWriter(writer.Stream, writer.IsLittleEndian);
            EncodeMessage(byteWriter);
        }

        [Obsolete("This method is obsolete. Use DecodeResponse method from Qualefen.Chp.Communication.OSMessages")]
        public virtual bool DecodeResponse(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // The "as" cast yields null for any other message type, so such a reply returns false
            // instead of throwing.
            var response = UtilityMessageFactory.Deserialize(reader) as AcknowledgementMessage;
            return response != null && response.ErrorCode == OSError.OK;
        }

        #endregion Methods
    }
}
