using DordaVio;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    /// <summary>
    /// Checks the integrity of a protected dataset's dynamic memory.
    /// </summary>
    public class CheckProtectedDynamicDataSetMessage : CheckDataSetMessage
    {
        /// <summary>
        /// The message's command token.
        /// </summary>
        public const string CommandToken = "PROT DYN CHECK";

        /// <summary>
        /// Default constructor.
        /// </summary>
        public CheckProtectedDynamicDataSetMessage()
        { }

        /// <summary>
        /// Constructs the message from a stream of bytes.
        /// </summary>
        public CheckProtectedDynamicDataSetMessage( ByteStreamReader reader )
            : base( reader )
        { }

        /// <inheritdoc/>
        protected override string GetCommandToken()
        {
            // This token selects the check of dynamic memory. Only the token and the description
            // differ from CheckProtectedDataSetMessage.
            return CommandToken;
        }

        /// <inheritdoc/>
        public override string Description
        {
            get
            {
                // Built with the current culture, so this text is for display only.
                return string.Format( CultureInfo.CurrentCulture, "Check protected dynamic dataset ({0})", DataSetName );
            }
        }
    }
}
