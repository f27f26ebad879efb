using System;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The WiFiConnection utility message (UI->L1)
    /// </summary>
    public class WiFiConnectionMessage : UtilityMessage
    {
        #region Private constants
        /// <summary>
        /// SSID length (i.e. the size of the strings in the serialized message)).
        /// </summary>
        private const int s_ssidLength = 32;

        /// <summary>
        /// The number of bytes in network passwords (i.e. the size of the strings in the serialized message)).
        /// </summary>
        private const int s_networkPasswordLength = 63;
        #endregion

        #region Public
        /// <summary>
        /// Gets or sets the 'network encryption' property.
        /// This is the network encryption type of the network to connect to.
        /// </summary>
        public WiFiConnectionSecurity NetworkEncryption { get; set; }

        /// <summary>
        /// Gets or sets the 'NetworkName' property.
        /// This is the name of the Wi-Fi network to connect to (SSID)
        /// </summary>
        public string NetworkName { get; set; }

        /// <summary>
        /// Gets or sets the 'NetworkPassword' property.
        /// This is the credentials of the Wi-Fi network to connect to which will be set to an empty string for open networks.
        /// </summary>
        public string NetworkPassword { get; set; }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Serializes the body of the message to an output stream.
        /// Packet format excludes message ID, and is packed as follows
        /// 32-bit network encryption code;
        /// 32-bit new SSID char[32], not NULL terminated, network name to connect to;
        /// 32-bit new Network Key char[63], NULL terminated, network authentication name to connect to.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            // Layout: 32-bit encryption code, 32-byte SSID, 63-byte password, giving 99 bytes
            // after the id.
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // The enum is written in its wire form, which the reading constructor reads back with
            // the same type.
            writer.Write(NetworkEncryption);
            writer.WriteAsciiString(NetworkName, s_ssidLength);
            // An open network sends an empty password, which still fills the full 63-byte field.
            writer.WriteAsciiString(NetworkPassword, s_networkPasswordLength);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for WiFiConnection Utility message.
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.WiFiConnection;
        }

        /// <summary>
        /// This message type is not a valid response to a request of the specified 
        /// message type.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>False</c> in all cases since this message is not a response.</returns>
        public override bool IsResponseFor(UtilityMessageId messageId)
        {
            // This message is never treated as a reply.
            return false;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="WiFiConnectionMessage"/>
        /// </summary>
        public WiFiConnectionMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="WiFiConnectionMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public WiFiConnectionMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // The read order and widths must mirror SerializeBody.
            NetworkEncryption = reader.Read<WiFiConnectionSecurity>();
            NetworkName = reader.ReadAsciiString(s_ssidLength);
            // The password field is 63 bytes wide, unlike the 32-byte SSID field.
            NetworkPassword = reader.ReadAsciiString(s_networkPasswordLength);
        }
        #endregion
    }
}
