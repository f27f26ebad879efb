/*
 * Request naming a dataset to retrieve. Its body is the name alone, in a field
 * DataSetNameLengthBytes wide. The dynamic, protected, protected dynamic and protected learnt
 * variants derive from it, reuse this body and change only the command token and description.
 */
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class RetrieveDataSetMessage : DataSetMessage
    {
        #region Fields
        public const string CommandToken = "RETRIEVE";
        #endregion  // Fields


        #region Construction / Destruction

        public RetrieveDataSetMessage()
        {
        }
        
        internal RetrieveDataSetMessage(DordaVio.ByteStreamReader reader)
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
            @"Retrieve dataset ({0})",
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
        /// Derived classes override this to send their own token with the body unchanged. The
        /// hiding constants in them would not be picked up at run time without the override.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
