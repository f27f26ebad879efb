/*
 * A request naming a dynamic dataset whose patching Guid the sender wants to obtain. The name is
 * the only body field. SerializeBody writes it with the MaximumDataSetNameLength limit and the
 * reader constructor reads it back with the same limit. The wire format is therefore just the "DYN
 * GET GUID" token followed by that bounded string, and the two limits must change together.
 */
using System;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message used to retrieve the patching Guid for a given dataset
    /// </summary>
    public class GetDataSetGuidMessage : DataSetMessage
    {
        /// <summary>
        /// Command token
        /// </summary>
        public const string CommandToken = "DYN GET GUID";

        /// <summary>
        /// Gets or sets the name of the dataset
        /// </summary>
        /// <value>The name of the dataset.</value>
        public string DataSetName { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="GetDataSetGuidMessage"/> class
        /// </summary>
        public GetDataSetGuidMessage()
        { 
        }

        /// <summary>
        /// Creates a new instance of the <see cref="GetDataSetGuidMessage"/> class
        /// </summary>
        internal GetDataSetGuidMessage(ByteReader reader)
        {
            // The same limit the writer uses; a mismatch would leave the receiver reading a
            // different number of characters than were sent.
            DataSetName = reader.ReadAsciiString(DataSetConstants.MaximumDataSetNameLength);
        }

        /// <summary>
        /// Serializes the message body starting after the <see cref="DataSetMessage.CommandToken"/>.
        /// </summary>
        /// <param name="writer">Stream to write to</param>
        protected override void SerializeBody(ByteWriter writer)
        {
            // The check runs before writing, so a null writer causes no partial output.
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // The entire body. Nothing else follows the name.
            writer.WriteAsciiString(DataSetName, DataSetConstants.MaximumDataSetNameLength);
        }

        /// <summary>
        /// See <see cref="DataSetMessage.GetCommandToken"/>.
        /// </summary>
        /// <returns>The token that identies the command, <see cref="CommandToken"/>.</returns>
        protected override string GetCommandToken()
        {
            // Returns the constant declared in this class.
            return GetDataSetGuidMessage.CommandToken;
        }

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Get dataset patching token ()".
                return String.Format(CultureInfo.CurrentCulture, "Get dataset patching token ({0})", this.DataSetName);
            }
        }
    }
}
