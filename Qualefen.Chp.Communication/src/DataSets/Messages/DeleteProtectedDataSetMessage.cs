/*
 * Request naming a protected dataset to remove. Its body is only the dataset name, in a field
 * DataSetNameLengthBytes wide. SerializeBody writes that body, and the command token comes from
 * GetCommandToken. The dynamic and learnt variants below reuse this body and differ only in token
 * and description.
 */
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class DeleteProtectedDataSetMessage : DataSetMessage
    {
        #region Fields
        public const string CommandToken = "PROT REMOVE";
        #endregion  // Fields


        #region Construction / Destruction

        public DeleteProtectedDataSetMessage()
        {
        }
        
        internal DeleteProtectedDataSetMessage(DordaVio.ByteStreamReader reader)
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

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Delete protected dataset ({0})",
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
        }

        /// <summary>
        /// Virtual so subclasses can send a different token with the same body. A subclass's hiding
        /// CommandToken constant alone would not be picked by runtime type.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
