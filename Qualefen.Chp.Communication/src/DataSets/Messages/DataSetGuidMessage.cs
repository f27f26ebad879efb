/*
 * Carries the response to a dataset-token request: an error code, a dataset name and a GUID token,
 * read from a byte stream in that order and written back in the same order. The internal
 * constructor and SerializeBody must stay mirror images of each other, because the shared field
 * order and widths define the wire layout.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class DataSetGuidMessage : DataSetResponseMessage
    {
        #region Fields
        public const string CommandToken = "DYN GUID";
        #endregion  // Fields
        

        #region Construction / Destruction

        public DataSetGuidMessage()
        {
        }

        internal DataSetGuidMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            ErrorCode = (OSError)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            // Marshal.SizeOf(typeof(Guid)) is 16, so exactly 16 bytes are taken for the token. The
            // Guid(byte[]) constructor is the inverse of the ToByteArray call in SerializeBody, so
            // the token round-trips unchanged.
            byte[] buf = new byte[Marshal.SizeOf(typeof(Guid))];
            reader.ReadRawBytes(buf);
            Token = new Guid(buf);
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public string DataSetName { get; set; }

        public Guid Token { get; set; }

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Dataset patching token ({0})",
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
            writer.WriteRawBytes(Token.ToByteArray());
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
