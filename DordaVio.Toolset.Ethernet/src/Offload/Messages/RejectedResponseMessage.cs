/*
 * A target sends this reply for a message it does not understand. Its body is only a status string
 * in a fixed 32-character ASCII field. OffloadMessage calls SerializeBody and DeserializeBody
 * after the header to write and read that field.
 */
using System;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    /// <summary>
    /// This object is used by targets to respond messages that they do not understand
    /// </summary>
    public class RejectedResponseMessage : OffloadMessage
    {
        /// <summary>
        /// This token is 18 characters including the newline, which fits within the header's
        /// 32-character command field.
        /// </summary>
        public const string CommandToken = "REJECTED RESPONSE\n";
        const int s_statusLength = 32;
        private string m_status;

        #region OffloadMessage implementation

        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteAsciiString(Status, s_statusLength);
        }

        protected override void DeserializeBody(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            Status = reader.ReadAsciiString(s_statusLength);
        }

        protected override string Command
        {
            get { return CommandToken; }
        }
        #endregion

        #region Public interface
        public string Status
        {
            get { return m_status; }
            set
            {
                // Null passes this check, but anything over 32 characters throws. Deserialization
                // also assigns through this setter, so the stored value always fits the fixed
                // field written in SerializeBody.
                if (value != null && value.Length > s_statusLength)
                {
                    throw new ArgumentException("Status string is too long");
                }
                else
                {
                    m_status = value;
                }
            }
        }
        #endregion
    }
}
