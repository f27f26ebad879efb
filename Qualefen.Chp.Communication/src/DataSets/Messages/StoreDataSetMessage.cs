/*
 * Request to store data under a dataset name: the name in a field DataSetNameLengthBytes wide,
 * then an int length and that many bytes. The payload sits in a private array reached through
 * GetData and SetData. The dynamic and protected variants derive from this class and reuse its
 * body unchanged.
 */
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class StoreDataSetMessage : DataSetMessage
    {
        #region Fields
        public const string CommandToken = "STORE";
        byte[] m_data;
        #endregion  // Fields


        #region Construction / Destruction

        public StoreDataSetMessage()
        {
        }

        internal StoreDataSetMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            var dataLength = reader.Read<int>();
            // A negative length yields an empty array with no bytes read. Zero allocates an empty
            // array and still calls ReadRawBytes with it.
            if (dataLength < 0)
            {
                m_data = new byte[0];
            }
            else
            {
                m_data = new byte[dataLength];
                reader.ReadRawBytes(m_data);
            }
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public string DataSetName { get; set; }
        
        public byte[] GetData()
        {
            return m_data;
        }

        public void SetData(byte[] data)
        {
            m_data = data;
        }

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Store dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization
        
        protected override void SerializeBody(DordaVio.ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            writer.WriteAsciiString(DataSetName, DataSetNameLengthBytes);
            // Null data goes out as length 0 with no bytes, so the receiving constructor builds an
            // empty array rather than null. Eight bytes go out as 8 followed by the bytes.
            if (m_data != null)
            {
                writer.Write(m_data.Length);
                writer.WriteRawBytes(m_data);
            }
            else
            {
                writer.Write(0);
            }
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
