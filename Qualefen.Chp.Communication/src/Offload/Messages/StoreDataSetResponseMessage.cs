/*
 * Offload reply to a store request whose body is only a status string in a 32-byte field; the
 * Response constants are the status texts defined for it.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;
    using DordaVio;

    public class StoreDataSetResponseMessage : OffloadMessage
    {
        /// <summary>
        /// All five texts are shorter than 32 characters, so each passes the Status setter.
        /// </summary>
        public const string ResponseOk = "File written OK";
        public const string ResponsePathTooLong = "File path length too long";
        public const string ResponseNotEnoughDataSupplied = "Not enough data supplied";
        public const string ResponseCouldOpenOrCreateFile = "Couldn't open/create file";
        public const string ResponseFileWriteFailed = "File write failed";

        public const string CommandToken = "STORE RESPONSE\n";
        /// <summary>
        /// Starts null until Status is set or a body is read.
        /// </summary>
        string m_status;
        const int s_statusLength = 32;

        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // Both body methods use the field directly, bypassing the Status setter, so the
            // 32-character check applies only to values set through Status.
            writer.WriteAsciiString(m_status, s_statusLength);
        }

        protected override void DeserializeBody(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            m_status = reader.ReadAsciiString(s_statusLength);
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
                if ((value != null) && (value.Length > s_statusLength))
                {
                    throw new ArgumentException("Status string is too long");
                }
                m_status = value;
            }
        }
    }
}
