/*
 * Parses a TFTP read or write request: the opcode, then the file name and mode as null-terminated
 * ASCII, then option and value pairs until the stream ends. Only blksize, timeout and tsize are
 * kept. An unknown option is skipped, and an invalid value leaves that option null.
 */
namespace DordaVio.CodeLoading
{
    internal class TftpRequest
    {
        public TftpRequest(ByteStreamReader reader)
        {
            OpCode = (TftpOpcode)reader.Read<ushort>();

            FileName = reader.ReadNullTerminatedAsciiString();
            Mode = reader.ReadNullTerminatedAsciiString();

            // Relies on the stream length equalling the packet length. TftpServer trims its
            // receive buffer before parsing for this reason.
            while (reader.Stream.Position < reader.Stream.Length)
            {
                var option = reader.ReadNullTerminatedAsciiString();
                var parameter = reader.ReadNullTerminatedAsciiString();
                switch (option)
                {
                    case "blksize":
                        // The block size and timeout must be at least 1, while tsize may be 0. For
                        // example, "blksize" "1024" gives 1024, but "blksize" "0" or "abc" gives
                        // null.
                        BlockSize = ParseOption(parameter, 1);
                        break;

                    case "timeout":
                        Timeout = ParseOption(parameter, 1);
                        break;

                    case "tsize":
                        TransferSize = ParseOption(parameter, 0);
                        break;

                    default: break;
                }
            }
        }

        /// <summary>
        /// Returns null when the text is not an integer or is below the minimum.
        /// </summary>
        private static int? ParseOption(string parameter, int minimum)
        {
            int value;
            if (int.TryParse(parameter, out value) && value >= minimum)
            {
                return value;
            }
            return null;
        }

        public TftpOpcode OpCode { get; private set; }
        public string FileName { get; private set; }
        public string Mode { get; private set; }
        public int? BlockSize { get; private set; }
        public int? Timeout { get; private set; }
        public int? TransferSize { get; private set; }

        /// <summary>
        /// True when at least one recognised option parsed validly. TftpServer then replies with an
        /// option acknowledgement instead of block 1.
        /// </summary>
        public bool HasOptions
        {
            get { return BlockSize != null || Timeout != null || TransferSize != null; }
        }
    }
}
