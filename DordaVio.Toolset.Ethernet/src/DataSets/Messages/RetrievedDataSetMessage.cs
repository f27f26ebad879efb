/*
 * Represents a dataset-retrieval reply that carries a named block of bytes and an OS error code.
 * Its fields come in a fixed order: a 28-byte ASCII name, a 32-bit length, that many raw bytes,
 * then the error code as a UInt32. The reader constructor and SerializeBody must keep this order
 * in step.
 */
using System;
using System.Globalization;
using System.IO;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    public class RetrievedDataSetMessage : DataSetResponseMessage
    {
        public const string CommandToken = "RETRIEVED";

        public RetrievedDataSetMessage()
        {
        }

        internal RetrievedDataSetMessage(ByteReader reader)
        {
            DataSetName = reader.ReadAsciiString(28);
            int length = reader.Read<int>();
            // A negative length is treated as no data and leaves an empty array; the error code is
            // still read after it.
            if (length < 0)
            {
                length = 0;
                m_data = new byte[0];
            }
            else
            {
                // This check runs only on seekable streams. For example, Length 50 and Position 36
                // leave 14 bytes, so a length of 20 throws before any array is allocated.
                if (reader.Stream.CanSeek && length > reader.Stream.Length - reader.Stream.Position)
                {
                    throw new EndOfStreamException("The dataset length exceeds the data remaining in the message.");
                }
                m_data = new byte[length];
                reader.ReadRawBytes(m_data);
            }
            ErrorCode = (OSError)reader.Read<UInt32>();
        }

        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.WriteAsciiString(DataSetName, 28);
            // Null data is written as a zero length with no bytes, which the reader constructor
            // turns back into an empty array.
            if (m_data != null)
            {
                writer.Write(m_data.Length);
                writer.WriteRawBytes(m_data);
            }
            else
            {
                writer.Write(0);
            }
            writer.Write((UInt32)ErrorCode);
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        public string DataSetName { get; set; }

        public byte[] GetData() { return m_data; }

        public void SetData(byte[] data) {m_data = data;}

        internal override string Description
        {
            get { return string.Format(CultureInfo.CurrentCulture, "Retrieved dataset ({0})", DataSetName); }
        }

        private byte[] m_data;
    }
}
