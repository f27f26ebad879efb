/*
 * A TFTP acknowledgement: the opcode read by the base class, then a 16-bit block number.
 */
namespace DordaVio.CodeLoading
{
    internal class TftpAck : TftpPacket
    {
        public TftpAck(ByteStreamReader reader)
            : base(reader)
        {
            BlockNumber = reader.Read<ushort>();
        }

        public ushort BlockNumber { get; private set; }
    }
}
