/*
 * Response to a patch request: error code, dataset name, an int offset, the number of bytes
 * written and an optional diagnostic block. Reading and writing walk these fields in the same
 * order, with the diagnostics last.
 */
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class PatchedDataSetMessage : DataSetResponseMessage
    {
        #region Fields
        public const string CommandToken = "DYN PATCHED";
        #endregion  // Fields
        

        #region Construction / Destruction

        public PatchedDataSetMessage()
        {
        }

        internal PatchedDataSetMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            ErrorCode = (OSError)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            // Offset and BytesWritten are consecutive ints, read in the order SerializeBody writes
            // them. Swapping either side would silently exchange their values.
            Offset = reader.Read<int>();
            BytesWritten = reader.Read<int>();
            DiagnosticData = reader.ReadRawBytes();
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public string DataSetName { get; set; }

        public int Offset { get; set; }

        public int BytesWritten { get; set; }

        public byte[] DiagnosticData { get; set; }

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Patched dataset ({0})",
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
            writer.Write(Offset);
            writer.Write(BytesWritten);
            // Null or empty diagnostics become a single uint zero, while a non-empty array is
            // written by WriteRawBytesWithLength. The reading constructor then collects the
            // diagnostic bytes that follow through ReadRawBytes.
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
