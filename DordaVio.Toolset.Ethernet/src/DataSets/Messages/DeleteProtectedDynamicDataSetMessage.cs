using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Deletes the dynamic data part of the protected dataset. Only supported if the logger
    /// there is no active log. 
    /// </summary>
    public class DeleteProtectedDynamicDataSetMessage : DeleteProtectedDataSetMessage
    {
        /// <summary>
        /// The message's command token.
        /// </summary>
        public const string CommandToken = "PROT DYN REMOVE";

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DeleteProtectedDynamicDataSetMessage()
        { }

        /// <summary>
        /// Constructs the message from a stream of bytes.
        /// </summary>
        internal DeleteProtectedDynamicDataSetMessage( ByteReader reader )
            : base( reader )
        { }

        /// <inheritdoc/>
        protected override string GetCommandToken()
        {
            // The body is the same 28-byte name as in DeleteProtectedDataSetMessage. Only this
            // token asks for removal of the dynamic part.
            return CommandToken;
        }

        /// <inheritdoc/>
        internal override string Description
        {
            get
            {
                // Built with the current culture, so this text is for display only.
                return string.Format( CultureInfo.CurrentCulture, "Delete protected dynamic dataset ({0})", DataSetName );
            }
        }
    }
}
