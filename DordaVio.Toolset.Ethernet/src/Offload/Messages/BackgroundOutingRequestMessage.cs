/*
 * Serializes the request sent to a logger as three uints: a fixed message identifier, then
 * TimeOut, then Interval, in the writer's byte order.
 */
namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    class BackgroundOutingRequestMessage
    {
        const uint s_messageId = 0x90001;

        public uint TimeOut { get; set; }

        public uint Interval { get; set; }

        public void Serialize( ByteStreamWriter writer )
        {
            writer.Write<uint>( s_messageId );
            writer.Write<uint>( TimeOut );
            writer.Write<uint>( Interval );
        }
    }
}
