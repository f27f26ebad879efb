/*
 * Offload request asking for a file to be written: the body is the target path followed by the
 * data bytes with their length.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;
    using DordaVio;
    using DordaVio.Diagnostics;

    public class StoreDataSetMessage : OffloadMessage
    {
        public const string CommandToken = "STORE\n";

        private byte[] m_data;

        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.WriteAsciiString(FullPath);
            // Null data is replaced by an empty array here, so the field is no longer null after
            // Serialize and the length written is zero.
            if (m_data == null)
            {
                m_data = new byte[0];
            }
            // An empty payload is still sent; the warning is only logged.
            if (m_data.Length == 0)
            {
                Log.Add(Severity.Warning, "StoreDataSet", "This 'StoreDataSet' job has no data. A bug exists in the embedded code (PIBUG00025962) such that the system will crash when this message is received.");
            }
            writer.WriteRawBytesWithLength(m_data);
        }

        protected override void DeserializeBody(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            FullPath = reader.ReadAsciiString();
            m_data = reader.ReadRawBytes();
        }

        protected override string Command
        {
            get { return CommandToken; }
        }

        /// <summary>
        /// Target file name, including full path.
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// Returns the stored array itself, which stays null until SetDataSetData, DeserializeBody
        /// or Serialize assigns it.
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
