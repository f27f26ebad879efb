/*
 * Sends the device the credentials of a WiFi network to join. The body is the security type, then
 * the SSID in a 32-byte ASCII field, then the password in a 63-byte ASCII field. The reading
 * constructor and SerializeBody use that order and those widths. It is identified as
 * WiFiConnection and is never a response to another message.
 */
namespace DordaVio.Toolset.Ethernet.OSMessages
{
    public class WiFiConnectionMessage : UtilityMessage
    {
        /// <summary>
        /// The network security for the SSID.
        /// </summary>
        public WiFiConnectionSecurity NetworkEncryption { get; set; }

        /// <summary>
        /// The SSID of the network to connect to.
        /// </summary>
        public string NetworkName { get; set; }

        /// <summary>
        /// The network password for the SSID.
        /// </summary>
        public string NetworkPassword { get; set; }

        public WiFiConnectionMessage()
        { }

        public WiFiConnectionMessage( ByteReader reader )
        {
            if( reader == null )
            {
                throw new System.ArgumentNullException( "reader" );
            }
            NetworkEncryption = reader.Read<WiFiConnectionSecurity>();
            NetworkName = reader.ReadAsciiString( s_ssidLength );
            NetworkPassword = reader.ReadAsciiString( s_networkPasswordLength );
        }

        protected override void SerializeBody( ByteWriter writer )
        {
            if( writer == null )
            {
                throw new System.ArgumentNullException( "writer" );
            }
            writer.Write<WiFiConnectionSecurity>( NetworkEncryption );
            writer.WriteAsciiString( NetworkName, s_ssidLength );
            writer.WriteAsciiString( NetworkPassword, s_networkPasswordLength );
        }

        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.WiFiConnection;
        }

        public override bool IsResponseFor( UtilityMessageId messageId )
        {
            return false;
        }

        // WiFi defines.
        const int s_ssidLength = 32;
        /// <summary>
        /// Both widths are shared by the read and write paths. Changing either one moves every byte
        /// that follows it in the body, so both sides of the link must agree on them.
        /// </summary>
        const int s_networkPasswordLength = 63;
    }
}
