using System;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The Associate utility message (UI->L1): ties an ancillary device to a CHP device,
    /// acknowledged by an <see cref="AcknowledgementMessage"/>.
    /// </summary>
    public class AssociateMessage : UtilityMessage
    {
        #region Private Constants
        /// <summary>
        /// The number of bytes in the device name, as in the discovery's ancillary device record.
        /// </summary>
        private const int s_deviceNameLengthBytes = 32;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the name of the CHP device to associate with.
        /// </summary>
        public string ChpDeviceName { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the CHP device to associate with.
        /// </summary>
        public int ChpSerialNumber { get; set; }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Serializes the body of the message to an output stream: name char[32], then the serial number.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.WriteAsciiString(ChpDeviceName, s_deviceNameLengthBytes);
            writer.Write(ChpSerialNumber);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for Associate Utility message.
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.Associate;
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
        /// Creates a new <see cref="AssociateMessage"/>
        /// </summary>
        public AssociateMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="AssociateMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public AssociateMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            ChpDeviceName = reader.ReadAsciiString(s_deviceNameLengthBytes);
            ChpSerialNumber = reader.Read<int>();
        }
        #endregion
    }
}
