/*
 * Response to a protected-dataset removal: a uint error code followed by the dataset name in a
 * field DataSetNameLengthBytes wide. The constructor reads and SerializeBody writes these two
 * fields in the same order, so changing one side needs the same change on the other.
 */
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class DeletedProtectedDataSetMessage : DataSetResponseMessage
    {
        #region Fields
        public const string CommandToken = "REMOVED";
        #endregion  // Fields


        #region Construction / Destruction

        public DeletedProtectedDataSetMessage()
        {
        }

        internal DeletedProtectedDataSetMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            ErrorCode = (OSError)reader.Read<uint>();
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public string DataSetName { get; set; }

        /// <summary>
        /// string.Format renders a null DataSetName as an empty string, giving "Deleted protected
        /// dataset ()".
        /// </summary>
        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Deleted protected dataset ({0})",
            DataSetName);
        #endregion  // Properties


        #region Serialization
        
        protected override void SerializeBody(DordaVio.ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            // The error code comes first, before the name. The checked cast throws instead of
            // wrapping if the value does not fit in a uint.
            writer.Write(checked((uint)ErrorCode));
            writer.WriteAsciiString(DataSetName, DataSetNameLengthBytes);
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }
        
        #endregion  // Serialization
    }
}
