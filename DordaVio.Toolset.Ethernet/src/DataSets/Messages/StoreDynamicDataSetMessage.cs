/*
 * Sends a named dynamic dataset with its contents, reusing StoreDataSetMessage's name and
 * length-prefixed data body, its GetData and SetData, and its reader. Only the command token and
 * the description differ. The new CommandToken constant hides the base constant only when accessed
 * through this type's name.
 */
using System;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Message sent to a substation profile with the data for a named dynamic dataset
    /// </summary>
    public class StoreDynamicDataSetMessage : StoreDataSetMessage
    {
        /// <summary>
        /// Command token for dynamic store messages
        /// </summary>
        new public const string CommandToken = "DYN STORE";

        /// <summary>
        /// Creates a new instance of the <see cref="StoreDynamicDataSetMessage"/> class.
        /// </summary>
        public StoreDynamicDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="StoreDynamicDataSetMessage"/> class.
        /// </summary>
        public StoreDynamicDataSetMessage(ByteReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            // The virtual override that makes instances send "DYN STORE", even when held as
            // StoreDataSetMessage.
            return StoreDynamicDataSetMessage.CommandToken;
        }

        internal override string Description
        {
            get
            {
                // Current-culture text; a null name gives "Store dynamic dataset ()".
                return String.Format(CultureInfo.CurrentCulture, "Store dynamic dataset ({0})", this.DataSetName);
            }
        }
    }
}
