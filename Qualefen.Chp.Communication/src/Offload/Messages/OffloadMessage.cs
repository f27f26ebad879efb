/*
 * Base for offload messages: subclasses supply a command token and a body, and this class frames
 * them behind a MessageHeader. Serialize writes header and body, then goes back to store the total
 * byte count; Deserialize takes a header read separately and checks the body length against it.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;
    using DordaVio;
    using DordaVio.Diagnostics;

    public abstract class OffloadMessage
    {
        private MessageHeader m_messageHeader = new MessageHeader();

        protected abstract void SerializeBody(ByteStreamWriter writer);

        protected abstract void DeserializeBody(ByteStreamReader reader);

        protected abstract string Command { get; }

        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            m_messageHeader.Command = Command;
            var positionAtTheStart = writer.Stream.Position;
            m_messageHeader.Serialize(writer);
            SerializeBody(writer);
            var positionAtTheEnd = writer.Stream.Position;
            // Rewinds to the header so the length covering header plus body is written, e.g. 36
            // header bytes plus a 20-byte body gives 56; the position is then restored so later
            // writes append.
            writer.Stream.Position = positionAtTheStart;
            MessageHeader.WriteMessageBytesIntoStream(writer, (uint)(positionAtTheEnd - positionAtTheStart));
            writer.Stream.Position = positionAtTheEnd;
        }

        public bool Deserialize(MessageHeader header, ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            var validPacket = true;
            m_messageHeader = header;
            DeserializeBody(reader);
            // Assumes the reader's stream starts at the body, so the body should end at the total
            // length minus 36; on a mismatch the error is logged and the position is forced there.
            if (reader.Stream.Position != m_messageHeader.OverallMessageLength - MessageHeader.HeaderLength)
            {
                Log.Add(Severity.Error, "Offload Service", "The length was not as expected, the stream still has unserialized data");
                reader.Stream.Position = m_messageHeader.OverallMessageLength - MessageHeader.HeaderLength;
                validPacket = false;
            }
            return validPacket;
        }

        public MessageHeader Header
        {
            get { return m_messageHeader; }
        }
    }
}
