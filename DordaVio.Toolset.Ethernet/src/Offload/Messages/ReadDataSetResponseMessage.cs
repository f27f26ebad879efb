using System;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    /// <summary>
    /// This message is sent in response to the <see cref="ReadDataSetMessage"/> message. 
    /// The status field will be set to one of the string values that are listed below as constants.
    /// The byte array will be zero-bytes long if an error was encountered in the target device.
    /// </summary>
    public class ReadDataSetResponseMessage : OffloadMessage
    {
        #region Constructor and destructor
        public ReadDataSetResponseMessage() { }
        #endregion

        #region OffloadMessage

        /// <summary>
        /// The status is a fixed 32 character field; the data follows with its own length prefix so
        /// the reader knows how many bytes to take.
        /// </summary>
        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteAsciiString(Status, s_statusLength);
            writer.WriteRawBytesWithLength(m_data);
        }

        protected override void DeserializeBody(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            Status = reader.ReadAsciiString(s_statusLength);
            // Read after the status, matching the order written by SerializeBody.
            m_data = reader.ReadRawBytes();
        }

        protected override string Command
        {
            get { return CommandToken; }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Limited to 32 characters because the status is written into a fixed-size field.
        /// </summary>
        public string Status
        {
            get { return m_status; }
            set
            {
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

        /// <summary>
        /// Returns the stored array itself, so changes made by the caller change this message.
        /// </summary>
        public byte[] GetDataSetData()
        {
            return m_data;
        }

        public void SetDataSetData(byte[] data)
        {
            m_data = data;
        }

        /// <summary>
        /// Expected values of Status; a comparison has to match these strings exactly, including
        /// case.
        /// </summary>
        public const string ResponseOk = "File read OK";
        public const string ResponseFileNotFound = "File not found";
        public const string ResponseFolderNotFound = "Folder does not exist";
        public const string CommandToken = "READ RESPONSE\n";
        #endregion

        #region Member data
        const int s_statusLength = 32;
        /// <summary>
        /// Starts empty rather than null, so an unset message still writes a zero-length block.
        /// </summary>
        private byte[] m_data = new byte[0];
        private string m_status = String.Empty;
        #endregion
    }
}
