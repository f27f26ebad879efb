using System;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The base class for all utility messages, which are serialized as a 32-bit
    /// message identifier followed by a message specific body.
    /// </summary>
    public abstract class UtilityMessage
    {
        #region Protected Methods
        /// <summary>
        /// Serializes the body of the message to an output stream.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        protected abstract void SerializeBody(ByteStreamWriter writer);
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for this utility message.
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public abstract UtilityMessageId GetMessageIdentifier();

        /// <summary>
        /// Determines whether this message is a valid response to a request of the specified 
        /// message type.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>true</c> if this message is a valid response; otherwise, <c>false</c>.</returns>
        public abstract bool IsResponseFor(UtilityMessageId messageId);

        /// <summary>
        /// Serializes the message identifier and body to an output stream.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="writer"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public void Serialize(ByteStreamWriter writer)
        {
            // Every utility message starts with its 32-bit id, so the factory can choose the type
            // before reading the body.
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // The checked cast throws OverflowException for a negative id value rather than
            // writing a wrapped one.
            writer.Write(checked((uint)GetMessageIdentifier()));
            // The body follows the id directly, with no length prefix, so each reader must know
            // its body size.
            SerializeBody(writer);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="UtilityMessage"/>
        /// </summary>
        protected UtilityMessage()
        {
        }
        #endregion
    }
}
