/*
 * Offload reply reporting a rejection; its body is only a status string in a 32-byte field.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;
    using DordaVio;

    public class RejectedResponseMessage : OffloadMessage
    {
        public const string CommandToken = "REJECTED RESPONSE\n";
        /// <summary>
        /// Starts null until Status is set or a body is read, unlike the read response, which
        /// starts empty.
        /// </summary>
        string m_status;
        const int s_statusLength = 32;

        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.WriteAsciiString(Status, s_statusLength);
        }

        protected override void DeserializeBody(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            Status = reader.ReadAsciiString(s_statusLength);
        }

        protected override string Command
        {
            get 
            { 
                return CommandToken; 
            }
        }

        public string Status
        {
            get { return m_status; }
            set
            {
                // Null passes; a string of 33 or more characters throws before the field changes,
                // so the stored status always fits the 32-byte field.
                if ((value != null) && (value.Length > s_statusLength))
                {
                    throw new ArgumentException("Status string is too long");
                }
                m_status = value;
            }
        }
    }
}
