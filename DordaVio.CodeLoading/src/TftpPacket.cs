/*
 * Base for TFTP packets that begin with a 16-bit opcode. Subclasses write their own fields after
 * the opcode that Serialize writes here.
 */
namespace DordaVio.CodeLoading
{
    internal abstract class TftpPacket
    {
        public TftpPacket(TftpOpcode opcode)
        {
            OpCode = opcode;
        }

        public TftpPacket(ByteStreamReader reader)
        {
            // Consumes the opcode, so the reader must sit at the start of the packet.
            OpCode = (TftpOpcode)reader.Read<ushort>();
        }

        public virtual void Serialize(ByteStreamWriter writer)
        {
            writer.Write((ushort)OpCode);
        }

        public TftpOpcode OpCode { get; private set; }
    }
}
