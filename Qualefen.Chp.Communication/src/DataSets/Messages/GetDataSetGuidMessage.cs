/*
 * Request naming a dataset whose token is wanted. Its body is only the name, in a field
 * DataSetNameLengthBytes wide, which the internal constructor reads and SerializeBody writes.
 */
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class GetDataSetGuidMessage : DataSetMessage
    {
        #region Fields
        public const string CommandToken = "DYN GET GUID";
        #endregion  // Fields
        

        #region Construction / Destruction

        public GetDataSetGuidMessage()
        {
        }

        internal GetDataSetGuidMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public string DataSetName { get; set; }

        /// <summary>
        /// A null name formats as empty parentheses.
        /// </summary>
        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Get dataset patching token ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization
        
        protected override void SerializeBody(DordaVio.ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            // The name is the whole body, with no token or error code. It is written with the same
            // width the reading constructor uses, which keeps both sides aligned.
            writer.WriteAsciiString(DataSetName, DataSetNameLengthBytes);
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
