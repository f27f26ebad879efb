/*
 * Offload reply holding a status string in a 32-byte field followed by the file contents written
 * with their length. Both fields start empty rather than null, so a fresh instance serializes an
 * empty status and a zero-length payload.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;
    using DordaVio;

    public class ReadDataSetResponseMessage : OffloadMessage
    {
        /// <summary>
        /// Each of these status texts is shorter than 32 characters, so the Status setter accepts
        /// it.
        /// </summary>
        public const string ResponseOk = "File read OK";
        public const string ResponseFileNotFound = "File not found";
        public const string ResponseFolderNotFound = "Folder does not exist";

        public const string CommandToken = "READ RESPONSE\n";

        byte[] m_data = new byte[0];
        string m_status = string.Empty;
        const int s_statusLength = 32;

        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.WriteAsciiString(Status, s_statusLength);
            writer.WriteRawBytesWithLength(m_data);
        }

        protected override void DeserializeBody(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            Status = reader.ReadAsciiString(s_statusLength);
            // Replaces the array, so a reference taken from an earlier GetDataSetData no longer
            // reflects the message.
            m_data = reader.ReadRawBytes();
        }

        protected override string Command
        {
            get { return CommandToken; }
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

        /// <summary>
        /// Returns the stored array itself, so changes made by the caller show up in the next
        /// Serialize.
        /// </summary>
        public byte[] GetDataSetData()
        {
            return m_data;
        }

        public void SetDataSetData(byte[] data)
        {
            m_data = data;
        }
    }
}
