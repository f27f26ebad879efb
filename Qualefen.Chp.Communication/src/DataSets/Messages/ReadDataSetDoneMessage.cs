/*
 * Response to a dataset read: error code, dataset name, the contents as an int length followed by
 * that many bytes, and a trailing diagnostic block. The reading constructor and SerializeBody must
 * agree on this order, because the data length decides how many bytes the reader takes before it
 * reaches the diagnostics.
 */
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class ReadDataSetDoneMessage : DataSetResponseMessage
    {
        #region Fields
        public const string CommandToken = "DYN READ DONE";
        #endregion  // Fields
        

        #region Construction / Destruction

        public ReadDataSetDoneMessage()
        {
        }

        internal ReadDataSetDoneMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            ErrorCode = (OSError)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            int dataLen = reader.Read<int>();
            // A length of zero or less gives an empty Data and reads no bytes, so the diagnostics
            // are read straight after the length field.
            if (dataLen <= 0)
            {
                Data = new byte[0];
            }
            else
            {
                Data = new byte[dataLen];
                reader.ReadRawBytes(Data);
            }
            DiagnosticData = reader.ReadRawBytes();
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public string DataSetName { get; set; }

        public byte[] Data { get; set; }

        public byte[] DiagnosticData { get; set; }

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Read dataset done ({0})",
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
            // Data and diagnostics use different empty encodings: Data writes an int 0 with no
            // bytes, and diagnostics write a uint 0. For 4 data bytes, the writer emits 4 and the
            // bytes, then the diagnostic block.
            if (Data != null && Data.Length > 0)
            {
                writer.Write(Data.Length);
                writer.WriteRawBytes(Data);
            }
            else
            {
                writer.Write(0);
            }
            if (DiagnosticData != null && DiagnosticData.Length > 0)
            {
                writer.WriteRawBytesWithLength(DiagnosticData);
            }
            else
            {
                writer.Write(0U);
            }
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
