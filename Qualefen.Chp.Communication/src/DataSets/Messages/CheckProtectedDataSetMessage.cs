using DordaVio;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
	/// <summary>
	/// Checks the integrity of a protected dataset's releasable memory.
	/// </summary>
	public class CheckProtectedDataSetMessage : CheckDataSetMessage
	{
		/// <summary>
		/// The message's command token.
		/// </summary>
		public const string CommandToken = "PROT CHECK";

		/// <summary>
		/// Default constructor.
		/// </summary>
		public CheckProtectedDataSetMessage()
		{}

		/// <summary>
		/// Constructs the message from a stream of bytes.
		/// </summary>
		public CheckProtectedDataSetMessage( ByteStreamReader reader )
			: base( reader )
		{}

        /// <inheritdoc/>
		protected override string GetCommandToken()
		{
			// This token selects the check of releasable memory. Reading and writing the body are
			// inherited unchanged from CheckDataSetMessage.
			return CommandToken;
		}

        /// <inheritdoc/>
        public override string Description
        {
            get
            {
                // Built with the current culture, so this text is for display and never goes on
                // the wire.
                return string.Format( CultureInfo.CurrentCulture, "Check protected dataset ({0})", DataSetName );
            }
        }
    }
}
