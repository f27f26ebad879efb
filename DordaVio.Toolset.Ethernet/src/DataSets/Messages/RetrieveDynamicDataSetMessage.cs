/*
 * Retrieves a named dynamic dataset, using the same single-name body and reader as
 * RetrieveDataSetMessage. Only the command token and the description differ. Its only constructor
 * takes a ByteReader, so instances are built from received bytes. The new CommandToken constant
 * hides the base constant only when accessed through this type's name.
 */
using System;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent to a substation station profiles dataset controller to retrieve
    /// a named dynamic dataset. 
    /// </summary>
    public class RetrieveDynamicDataSetMessage : RetrieveDataSetMessage
    {
        /// <summary>
        /// Token code for retrieving dynamic datasets
        /// </summary>
        new public const string CommandToken = "DYN RETRIEVE";

        /// <summary>
        /// Creates a new instance of the <see cref="RetrieveDynamicDataSetMessage"/> class.
        /// </summary>
        public RetrieveDynamicDataSetMessage(ByteReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            // The virtual override that makes instances send "DYN RETRIEVE" instead of the base
            // token.
            return RetrieveDynamicDataSetMessage.CommandToken;
        }

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Retrieve dynamic dataset ()".
                return String.Format(CultureInfo.CurrentCulture, "Retrieve dynamic dataset ({0})", this.DataSetName);
            }
        }
    }
}
