/*
 * Response to a store request: a uint error code, the dataset name in a field
 * DataSetNameLengthBytes wide, and an int count of bytes written. All three are fixed-width and
 * have no diagnostic block. The internal constructor reads them and SerializeBody writes them in
 * that order.
 */
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class StoredDataSetMessage : DataSetResponseMessage
    {
        #region Fields
        public const string CommandToken = "STORED";
        #endregion  // Fields
        

        #region Construction / Destruction

        public StoredDataSetMessage()
        {
        }

        internal StoredDataSetMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            ErrorCode = (OSError)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            // BytesWritten is the last field; the constructor reads nothing after it.
            BytesWritten = reader.Read<int>();
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public string DataSetName { get; set; }

        /// <summary>
        /// A signed int on the wire, written with Write and read back with Read&lt;int&gt;.
        /// </summary>
        public int BytesWritten { get; set; }

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Stored dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization
        
        protected override void SerializeBody(DordaVio.ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            writer.Write((uint)ErrorCode);
            writer.WriteAsciiString(DataSetName, DataSetNameLengthBytes);
            writer.Write(BytesWritten);
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
