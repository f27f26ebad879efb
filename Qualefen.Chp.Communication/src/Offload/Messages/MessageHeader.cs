/*
 * Fixed header of every offload message: a command string in a 32-byte field followed by the
 * overall message length as an unsigned 32-bit value, 36 bytes in all. OffloadMessage writes it
 * with its current length and then calls WriteMessageBytesIntoStream to patch the real length in
 * place, which relies on the command field having exactly this width.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using DordaVio;

    // Any changes to the header size need to be mirrored in the C code of CHP

    public class MessageHeader 
    {
        private string m_command;

        /// <summary>
        /// Evaluates to 32 + 4 = 36, the same value HeaderLength returns.
        /// </summary>
        private static readonly int s_messageSize = (MaxCommandLength + Marshal.SizeOf(typeof(uint)));

        private uint m_overallMessageLength;

        private const int MaxCommandLength = 32;

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Reviewed.")]
        public string Command
        {
            get
            { 
                return m_command; 
            }
            set
            {
                // Null is accepted; only strings longer than 32 characters are rejected, so a
                // 32-character command still fits the field.
                if (value != null && value.Length > MaxCommandLength)
                {
                    throw new ArgumentException("String value is too long.");
                }
                m_command = value;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Reviewd.")]
        public uint OverallMessageLength
        {
            get { return m_overallMessageLength; }
            set { m_overallMessageLength = value; }
        }

        public static int HeaderLength 
        { 
            get
            {
                return MaxCommandLength + sizeof(uint);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Checked for null.")]
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.WriteAsciiString(Command, MaxCommandLength);
            writer.Write(OverallMessageLength);
        }

        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            // Reads back in the same order Serialize writes, leaving the stream just past the
            // header.
            Command = reader.ReadAsciiString(MaxCommandLength);
            OverallMessageLength = reader.Read<uint>();
        }

        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "DordaVio.ByteStreamWriter.Write<System.UInt32>(System.UInt32)", Justification = "Add method should be a void!(HACK)")]
        public static void WriteMessageBytesIntoStream(ByteStreamWriter writer, uint overallBytesInMessage)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // The writer must already be at the header's start: skipping the 32 command bytes
            // lands on the length field, which is then overwritten.
            writer.Stream.Position += MaxCommandLength;
            writer.Write(overallBytesInMessage);
        }

        public static int Size => s_messageSize;
    }
}
