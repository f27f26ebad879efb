namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Module for the debug channels node
	/// </summary>
	[System.Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public class DebugChannelsModule : DeviceModule
	{
		/// <summary>
		/// Creates a new <see cref="DebugChannelsModule"/> class
		/// </summary>
		public DebugChannelsModule()
			: base()
		{
		}

		#region Public Methods
		/// <summary>
		/// Create the Debug Channels node
		/// </summary>
		/// <returns></returns>
		public override SetupNode Create()
		{
			// The node copies the module's favourite flag when it is created.
			return new DebugChannelsNode( IsFavorite );
		}
		#endregion
	}
}
