/*
 * Response to a restore request: error code, dataset name, number of bytes restored and an
 * optional diagnostic block, in that order. The reading constructor and SerializeBody mirror each
 * other field for field.
 */
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class RestoredDataSetMessage : DataSetResponseMessage
    {
        #region Fields
        public const string CommandToken = "DYN RESTORED";
        #endregion  // Fields
        

        #region Construction / Destruction

        public RestoredDataSetMessage()
        {
        }

        internal RestoredDataSetMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            ErrorCode = (OSError)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            BytesRestored = reader.Read<int>();
            // The diagnostics are the last field, read after the fixed-width values, matching
            // where SerializeBody writes them.
            DiagnosticData = reader.ReadRawBytes();
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public string DataSetName { get; set; }

        /// <summary>
        /// Holds the count as received or as set. Serialization writes it as an int right after the
        /// name.
        /// </summary>
        public int BytesRestored { get; set; }

        public byte[] DiagnosticData { get; set; }

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Restored dataset ({0})",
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
            writer.Write(BytesRestored);
            // A null and a zero-length DiagnosticData both produce only a uint zero. Any non-empty
            // array goes through WriteRawBytesWithLength instead.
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
