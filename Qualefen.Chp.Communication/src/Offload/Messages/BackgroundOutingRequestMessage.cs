/*
 * Writes a background outing request as three unsigned 32-bit values in order: the fixed message
 * ID, TimeOut, then Interval; it has no read side.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;

    internal class BackgroundOutingRequestMessage 
    {
        private const uint s_messageId = 0x9_0001; //(589825)

        public uint TimeOut { get; set; }

        public uint Interval { get; set; }

        public void Serialize(DordaVio.ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.Write(s_messageId);
            writer.Write(TimeOut);
            writer.Write(Interval);
        }
    }
}
