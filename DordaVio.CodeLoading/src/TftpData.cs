/*
 * A TFTP data packet: the opcode, a 16-bit block number, then the payload bytes. A payload shorter
 * than the block size marks the final block.
 */
namespace DordaVio.CodeLoading
{
    internal class TftpData : TftpPacket
    {
        public TftpData(ushort blockNumber, byte[] data)
            : base(TftpOpcode.Data)
        {
            BlockNumber = blockNumber;
            Data = data;
        }

        public override void Serialize(ByteStreamWriter writer)
        {
            base.Serialize(writer);

            writer.Write(BlockNumber);
            // Raw bytes with no length prefix, so the datagram length gives the payload size.
            writer.WriteRawBytes(Data);
        }

        public ushort BlockNumber { get; private set; }
        public byte[] Data { get; private set; }
    }
}
