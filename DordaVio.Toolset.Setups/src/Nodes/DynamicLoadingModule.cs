using System;

namespace DordaVio.Toolset.Setups.Nodes
{
	/// <summary>
	/// Module used to load extra assemblies
	/// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public class DynamicLoadingModule : DeviceModule
	{
		/// <summary>
		/// Create the node
		/// </summary>
		/// <returns></returns>
		public override SetupNode Create()
		{
			// Unlike the other modules, the favourite flag is not passed on to the node.
			return new DynamicLoadingNode();
		}
	}
}
