/*
 * A request asking a substation to retrieve a named static dataset. The name is the only body
 * field. SerializeBody writes it with the MaximumDataSetNameLength limit and the reader
 * constructor reads it back with the same limit. RetrieveDynamicDataSetMessage inherits this
 * layout and reader, changing only the token. A change to the body here therefore affects both
 * message types.
 */
using System;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent to a substation station profiles dataset controller to retrieve
    /// a named dataset.
    /// </summary>
    public class RetrieveDataSetMessage : DataSetMessage
    {
        #region Command Token
        /// <summary>
        /// Token code for volatile dataset communications
        /// </summary>
        public const string CommandToken = "RETRIEVE";
        #endregion

        /// <summary>
        /// Gets or sets the name of the dataset to be fetched
        /// </summary>
        /// <value>The name of the dataset to be fetched.</value>
        public string DataSetName { get; set; }

        #region Serialization

        /// <summary>
        /// Creates a new instance of the <see cref="RetrieveDataSetMessage"/> class.
        /// </summary>
        public RetrieveDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="RetrieveDataSetMessage"/> class.
        /// Because this is the end of command a byte reader is requred to
        /// deserialize the message.
        /// </summary>
        internal RetrieveDataSetMessage(ByteReader reader)
        {
            // The same limit as SerializeBody; the two must change together.
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);
        }

        /// <summary>
        /// Serializes the message body starting after the <see cref="DataSetMessage.CommandToken"/>.
        /// </summary>
        /// <param name="writer">Stream to write to</param>
        protected override void SerializeBody(ByteWriter writer)
        {
            // The check runs before writing, so a null writer produces no output.
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }

            // The whole body. The encoded message is the token plus this bounded string.
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            // RetrieveDynamicDataSetMessage overrides this, and because dispatch is virtual, its
            // instances send their own token even when held as this type.
            return RetrieveDataSetMessage.CommandToken;
        }
        #endregion

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Retrieve dataset ()".
                return String.Format(CultureInfo.CurrentCulture, "Retrieve dataset ({0})", this.DataSetName);
            }
        }
    }
}
