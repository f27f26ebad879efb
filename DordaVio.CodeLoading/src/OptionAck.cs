/*
 * Builds a TFTP option acknowledgement: the opcode, then a null-terminated name and value pair for
 * each option that is not null. TftpServer passes null for any option it will not confirm, so that
 * option is left out of the reply.
 */
namespace DordaVio.CodeLoading
{
    internal class OptionAck : TftpPacket
    {
        public OptionAck(int? blockSize, int? timeout, int? transferSize)
            : base(TftpOpcode.OptionAck)
        {
            BlockSize = blockSize;
            Timeout = timeout;
            TransferSize = transferSize;
        }

        public override void Serialize(ByteStreamWriter writer)
        {
            base.Serialize(writer);

            if (BlockSize != null)
            {
                writer.WriteNullTerminatedAsciiString("blksize");
                // The value is written as decimal text, so a block size of 1024 becomes the string
                // "1024".
                writer.WriteNullTerminatedAsciiString(BlockSize.ToString());
            }

            if (Timeout != null)
            {
                writer.WriteNullTerminatedAsciiString("timeout");
                writer.WriteNullTerminatedAsciiString(Timeout.ToString());
            }

            if (TransferSize != null)
            {
                writer.WriteNullTerminatedAsciiString("tsize");
                writer.WriteNullTerminatedAsciiString(TransferSize.ToString());
            }
        }

        public int? BlockSize { get; private set; }
        public int? Timeout { get; private set; }
        public int? TransferSize { get; private set; }
    }    
}
