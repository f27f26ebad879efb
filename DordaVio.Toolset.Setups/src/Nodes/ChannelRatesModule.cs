using System;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Module for the Channel Rates Setups node
	/// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public class ChannelRatesModule : DeviceModule
	{
		#region Construction

		/// <summary>
		/// Create a new instance
		/// </summary>
		public ChannelRatesModule()
		{
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Create the Channel Rates node
		/// </summary>
		/// <returns></returns>
		public override SetupNode Create()
		{
			// The module's favourite flag is handed to the node, so the node carries the same
			// favourite state as the module that made it.
			return new ChannelRatesNode( IsFavorite );
		}

		#endregion
	}
}
