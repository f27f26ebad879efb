using Qualefen.Chp.Communication;

namespace DordaVio.CodeLoading
{
    /// <summary>
    /// Code load response class
    /// </summary>
    public class InitiateCodeLoadResponse
    {
        /// <summary>
        /// Fixed width of the error string field, which is present only in AckWithErrorString
        /// replies.
        /// </summary>
        private const int s_maxErrStringSize = 500;

        /// <summary>
        /// Construct new response
        /// </summary>
        public InitiateCodeLoadResponse(ByteStreamReader reader)
        {
            // Three uints, 12 bytes in the device's byte order. A reply with an error string adds
            // 500 bytes, 512 in total.
            MessageId = (CodeLoaderMessageId)reader.Read<uint>();
            RequestedOp = (CodeLoaderMessageId)reader.Read<uint>();
            Error = (OSError)reader.Read<uint>();
            if (MessageId == CodeLoaderMessageId.AckWithErrorString)
            {
                ErrorString = reader.ReadAsciiString(s_maxErrStringSize);
            }
        }

        /// <summary>
        /// Serialize response to a stream
        /// </summary>
        public void Serialize(ByteStreamWriter writer)
        {
            writer.Write((uint)MessageId);
            writer.Write((uint)RequestedOp);
            writer.Write((uint)Error);
            // Mirrors the reading constructor, so the string field appears only for
            // AckWithErrorString.
            if (MessageId == CodeLoaderMessageId.AckWithErrorString)
            {
                writer.WriteAsciiString(ErrorString, s_maxErrStringSize);
            }
        }

        /// <summary>
        /// Gets this message identifier
        /// </summary>
        public CodeLoaderMessageId MessageId { get; private set; }

        /// <summary>
        /// Gets the message identifier of the Rq operation
        /// </summary>
        public CodeLoaderMessageId RequestedOp { get; private set; }

        /// <summary>
        /// Gets the operation status
        /// </summary>
        public OSError Error { get; private set; }

        /// <summary>
        /// Additional error try to description
        /// </summary>
        public string ErrorString { get; private set; }
    }
}
