using System;
using System.Net;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The ChangeIP utility message (UI->L1), acknowledged by an <see cref="AcknowledgementMessage"/>.
    /// </summary>
    public class ChangeIPMessage : UtilityMessage
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the new IP address of the device.
        /// </summary>
        public IPAddress Address { get; set; }

        /// <summary>
        /// Gets or sets the new subnet mask of the device.
        /// </summary>
        public IPAddress SubnetMask { get; set; }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Serializes the body of the message to an output stream: the address then the mask,
        /// each in network byte order.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.WriteIPAddressInNetworkByteOrder(Address);
            writer.WriteIPAddressInNetworkByteOrder(SubnetMask);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for ChangeIP Utility message.
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.ChangeIP;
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
        /// Creates a new <see cref="ChangeIPMessage"/>
        /// </summary>
        public ChangeIPMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="ChangeIPMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public ChangeIPMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            Address = reader.ReadIPAddressInNetworkByteOrder();
            SubnetMask = reader.ReadIPAddressInNetworkByteOrder();
        }
        #endregion
    }
}
