/*
 * A reply to a store request whose body is only a status string in a fixed 32-character ASCII
 * field. The public constants supply the status texts, and CommandToken is the command that
 * OffloadMessage.Serialize places in the header.
 */
using System;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    /// <summary>
    /// This message is sent in response to the <see cref="StoreDataSetMessage"/> message. 
    /// The status field will be set to one of the string values that are listed below as constants.    
    /// </summary>
    public class StoreDataSetResponseMessage : OffloadMessage
    {
        #region Constructor and destructor
        public StoreDataSetResponseMessage() { }
        #endregion

        #region OffloadMessage
        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Writes the backing field directly. Any value set through Status is capped at 32
            // characters, and null is passed on unchanged.
            writer.WriteAsciiString(m_status, s_statusLength);
        }

        protected override void DeserializeBody(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Assigns the backing field without going through the setter's length check.
            m_status = reader.ReadAsciiString(s_statusLength);
        }

        protected override string Command
        {
            get { return CommandToken; }
        }
        #endregion

        #region Public properties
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
        /// These status texts run from 15 to 25 characters; for example, "Couldn't open/create
        /// file" is 25, so each fits the 32-character field.
        /// </summary>
        public const string ResponseOk = "File written OK";
        public const string ResponsePathTooLong = "File path length too long";
        public const string ResponseNotEnoughDataSupplied = "Not enough data supplied";
        public const string ResponseCouldOpenOrCreateFile = "Couldn't open/create file";
        public const string ResponseFileWriteFailed = "File write failed";
        public const string CommandToken = "STORE RESPONSE\n";
        #endregion

        #region Member data
        const int s_statusLength = 32;
        private string m_status;
        #endregion
    }
}
