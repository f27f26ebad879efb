/*
 * A request asking a device to store a block of bytes at a file path. The body is the path,
 * written with the WriteAsciiString overload that takes no fixed width, followed by the data with
 * its length. DeserializeBody reads both back in the same order using the matching reader calls.
 */
using System;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    public class StoreDataSetMessage : OffloadMessage
    {
        #region Constructor and destructor
        public StoreDataSetMessage() { }
        #endregion

        #region OffloadMessage

        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteAsciiString(FullPath);
            
            // Null data is replaced in place, so GetDataSetData returns an empty array rather than
            // null once the message has been serialized.
            if (m_data == null)
            {
                m_data = new byte[0];
            }
            // bug 25962 
            if (m_data.Length == 0)
            {
                // An empty payload is only logged at information level; the message is still
                // written with a zero length.
                Log.Add(Severity.Information, "StoreDataSet", "This 'StoreDataSet' job has no data. A bug exists in the embedded code (PIBUG00025962) such that the system will crash when this message is received.");
            }

            writer.WriteRawBytesWithLength(m_data);
        }

        protected override void DeserializeBody(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Note that we use the length field to know how much of the 
            // command field was valid. The rest is uninitialized.
            FullPath = reader.ReadAsciiString();
            m_data = reader.ReadRawBytes();
        }

        protected override string Command
        {
            get { return CommandToken; }
        }
        #endregion

        #region Public properties
        public String FullPath
        {
            get;
            set; 
        }

        /// <summary>
        /// Returns the stored array itself, so any changes the caller makes show up in the next
        /// serialization.
        /// </summary>
        public byte[] GetDataSetData()
        {
            return m_data;
        }

        public void SetDataSetData(byte[] data)
        {
            m_data = data;
        }

        public const string CommandToken = "STORE\n";
        #endregion

        #region Member data
        private byte[] m_data;
        #endregion
    }
}
