using DordaVio;
namespace Qualefen.Chp.Communication.DataSets.Messages
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Security;

    /// <summary>
    /// Base for data-set messages. The 36-byte header is a 32-byte ASCII command token followed by
    /// a 4-byte body length.
    /// </summary>
    public abstract class DataSetMessage
    {
        internal const int HeaderLengthBytes = 36;

        protected const int DataSetNameLengthBytes = 28;

        protected const int TokenLengthBytes = 64;

        // Length of the token for a message
        internal const int CommandTokenLengthBytes = TokenLengthBytes / 2;

        internal static uint GetBodyLengthBytes(byte[] header, bool isLittleEndian)
        {
            if (header.Length != HeaderLengthBytes)
            {
                throw new ArgumentException("The header was not the correct length.", "header");
            }

            // The length sits after the token, at bytes 32 to 35, in the sender's byte order.
            var reader = new ByteStreamReader(new System.IO.MemoryStream(header, CommandTokenLengthBytes, sizeof(uint), false), isLittleEndian);
            return reader.Read<uint>();
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected abstract string GetCommandToken();

        protected abstract void SerializeBody(ByteStreamWriter writer);

        public void Serialize(ByteStreamWriter writer)
        {
            writer.WriteAsciiString(this.GetCommandToken(), CommandTokenLengthBytes);

            // Record the position of the message length, it is written
            // after we have serialized the body.
            var messageLengthPos = writer.Stream.Position;
            // This is a placeholder that the body length overwrites once the body is written. It
            // is written as UInt32.MaxValue.
            writer.Write(UInt32.MaxValue);

            // Record where the body of the message should be.
            var bodyStartPosition = writer.Stream.Length;

            // Now we can serialize the body.
            this.SerializeBody(writer);

            var bodyEndPosition = writer.Stream.Position;
            // The cast to uint truncates silently for bodies of 4 GiB or more.
            var messageLength = (uint)(bodyEndPosition - bodyStartPosition);

            // Update the message header with the message length now that we have
            // serialized the body.
            writer.Stream.Position = messageLengthPos;
            writer.Write(messageLength);
            // The position is restored so the next writes follow the body, not the length field.
            writer.Stream.Position = bodyEndPosition;
        }

        public abstract string Description
        {
            get;
        }
    }
}
