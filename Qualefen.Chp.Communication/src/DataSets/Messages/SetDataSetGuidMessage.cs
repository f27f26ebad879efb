/*
 * Request assigning a GUID token to a named dataset. The body is the name in a field
 * DataSetNameLengthBytes wide, followed by the 16 bytes of the token, read by the internal
 * constructor and written by SerializeBody in the same order.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class SetDataSetGuidMessage : DataSetMessage
    {
        #region Fields
        public const string CommandToken = "DYN SET GUID";
        internal const int BodyLengthBytes = 2 * 16 + 60;
        #endregion  // Fields
        

        #region Construction / Destruction

        public SetDataSetGuidMessage()
        {
        }

        internal SetDataSetGuidMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            // Sized from Marshal.SizeOf(typeof(Guid)), which is 16, the exact length the
            // Guid(byte[]) constructor accepts.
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
            @"Set dataset patching token ({0})",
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
            // Token.ToByteArray yields the layout that Guid(byte[]) reads back, so the value a
            // sender sets is the value the receiver's Token holds after decoding.
            writer.WriteRawBytes(Token.ToByteArray());
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
