/*
 * Sends a named static dataset together with its contents to a substation. The body is the bounded
 * name followed by an int length and that many raw bytes. The contents live in a private array
 * reached through GetData and SetData, not through a property. A non-positive length read back
 * produces an empty array, so received messages never hold null contents.
 * StoreDynamicDataSetMessage inherits this whole layout and changes only the token.
 */
using System;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent to a substation profile with the data for a named static dataset
    /// </summary>
    public class StoreDataSetMessage : DataSetMessage
    {
        #region Command Token
        /// <summary>
        /// Token code for substation datasetd communications
        /// </summary>
        public const string CommandToken = "STORE";
        #endregion

        /// <summary>
        /// Gets or sets the name of the dataset
        /// </summary>
        /// <value>The name of the dataset to be stored.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Holds whatever array SetData was given, or the array built by the reader constructor. It
        /// is null until one of those assigns it.
        /// </summary>
        private byte[] m_data;

        /// <summary>
        /// Creates a new instance of the <see cref="StoreDataSetMessage"/> class.
        /// </summary>
        public StoreDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="StoreDataSetMessage"/> class.
        /// Because this is the end of command a byte reader is requred to
        /// deserialize the message.
        /// </summary>
        internal StoreDataSetMessage(ByteReader reader)
        {
            // The same name limit as SerializeBody, so the length prefix that follows is read from
            // the right place.
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);
            // The length prefix written by SerializeBody, which is zero for null contents.
            int storeSize = reader.Read<int>();
            // Zero or negative sizes give an empty array and read nothing more, so a negative
            // count never reaches the allocation.
            if (storeSize <= 0)
            {
                m_data = new byte[0];
            }
            else
            {
                // For a size of 4, a four-byte array is created and ReadRawBytes is asked to fill
                // it.
                m_data = new byte[storeSize];
                reader.ReadRawBytes(m_data);
            }
        }

        /// <summary>
        /// Serializes the message body starting after the <see cref="DataSetMessage.CommandToken"/>.
        /// </summary>
        /// <param name="writer">Stream to write to</param>
        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);

            // Only null is special-cased here. An empty array goes through this branch, writing a
            // length of 0 and no payload bytes, the same as the null path.
            if (m_data != null)
            {
                // The length prefix comes before the bytes. 4 bytes are written as int 4 followed
                // by the four bytes.
                writer.Write(m_data.Length);
                writer.WriteRawBytes(m_data);
            }
            else
            {
                // Null contents are encoded as a zero length, which the reader turns into an empty
                // array.
                writer.Write((int)0);
            }
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return StoreDataSetMessage.CommandToken;
        }

        /// <summary>
        /// Returns the data stored within the message
        /// </summary>
        /// <returns>Bytes array containing data that will be stored in the message</returns>
        public byte[] GetData()
        {
            // Returns the stored reference itself, so changes to the returned array are seen by
            // the message.
            return m_data;
        }

        /// <summary>
        /// Sets the data to be included in the message
        /// </summary>
        /// <param name="data">Data to be stored in the dataset</param>
        public void SetData(byte[] data)
        {
            // Assigning an array reference does not copy it. Later changes to the caller's array
            // change what SerializeBody writes.
            m_data = data;
        }

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Store dataset ()".
                return String.Format(CultureInfo.CurrentCulture, "Store dataset ({0})", this.DataSetName);
            }
        }
    }
}
