using System;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The Rename utility message (UI->L1)
    /// </summary>
    public class RenameMessage : UtilityMessage
    {
        #region Private Constants
        /// <summary>
        /// The number of bytes in name strings (i.e. the size of the strings in the serialized message)).
        /// </summary>
        private const int s_deviceNameLengthBytes = 32;
        #endregion
        #region Public
        /// <summary>
        /// Gets or sets the 'name' property.
        /// This is the desired name to give the InLine3 (max 32 chars)
        /// </summary>
        public string Name { get; set; }
        #endregion
        #region Protected Methods
        /// <summary>
        /// Serializes the body of the message to an output stream.
        /// Packet format excludes message ID, and is packed as follows
        /// 32-bit new name char[32];
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="writer"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            // The body is the name alone, in a fixed 32-byte field after the message id.
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // The field width stays 32 bytes for any name length, so the message size is constant.
            writer.WriteAsciiString(Name, s_deviceNameLengthBytes);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for Rename Utility message (0x07).
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            // The factory maps this id back to the reading constructor, so the two must stay
            // paired.
            return UtilityMessageId.Rename;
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

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="RenameMessage"/>
        /// </summary>
        public RenameMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="RenameMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public RenameMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // Reads back exactly the 32 bytes that SerializeBody writes.
            Name = reader.ReadAsciiString(s_deviceNameLengthBytes);
        }

        #endregion
    }
}
