/*
 * A TFTP error packet: the opcode, a 16-bit error code and a null-terminated ASCII message. It can
 * be built for sending or parsed from a received packet, and TftpServer only parses it, then
 * aborts the transfer.
 */
namespace DordaVio.CodeLoading
{
    internal class TftpError : TftpPacket
    {
        public TftpError(TftpErrorCode error, string errorMessage)
            : base(TftpOpcode.Error)
        {
            Error = error;
            ErrorMessage = errorMessage;
        }

        public TftpError(ByteStreamReader reader) : base(reader)
        {
            Error = (TftpErrorCode)reader.Read<ushort>();
            // The message is read up to its null terminator.
            ErrorMessage = reader.ReadNullTerminatedAsciiString();
        }

        public override void Serialize(ByteStreamWriter writer)
        {            
            base.Serialize(writer);

            writer.Write((ushort)Error);
            writer.WriteNullTerminatedAsciiString(ErrorMessage);                        
        }

        public TftpErrorCode Error { get; private set; }
        public string ErrorMessage { get; private set; }
    }
}
