/*
 * Request to overwrite part of a dataset: name, GUID token, an int offset and a length-prefixed
 * data block. The reading constructor and SerializeBody follow this exact order, and the int
 * length written before the data tells the reader how many bytes follow.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class PatchDataSetMessage : DataSetMessage
    {
        #region Fields
        public const string CommandToken = "DYN PATCH";
        #endregion  // Fields
        

        #region Construction / Destruction

        public PatchDataSetMessage()
        {
        }

        internal PatchDataSetMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
            byte[] buf = new byte[Marshal.SizeOf(typeof(Guid))];
            reader.ReadRawBytes(buf);
            Token = new Guid(buf);
            Offset = reader.Read<int>();
            int dataLen = reader.Read<int>();
            // A zero or negative length yields an empty array without reading any data bytes, so a
            // negative length never reaches the array allocation.
            if (dataLen <= 0)
            {
                Data = new byte[0];
            }
            else
            {
                Data = new byte[dataLen];
                reader.ReadRawBytes(Data);
            }
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public string DataSetName { get; set; }
        
        public Guid Token { get; set; }
        
        public int Offset { get; set; }
        
        public byte[] Data { get; set; }
        
        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Patch dataset ({0})",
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
            writer.WriteRawBytes(Token.ToByteArray());
            writer.Write(Offset);
            // Null and empty Data both go out as length 0 with no bytes, and come back as an empty
            // array. For 3 bytes of Data, the writer emits 3 and then those 3 bytes, and the
            // constructor reads 3 and fills a 3-byte array.
            if (Data != null && Data.Length > 0)
            {
                writer.Write(Data.Length);
                writer.WriteRawBytes(Data);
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
