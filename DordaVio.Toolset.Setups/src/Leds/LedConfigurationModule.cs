using System;

namespace DordaVio.Toolset.Setups.Leds
{
	/// <summary>
	/// Represents a setup module hosting LED configurations
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class LedConfigurationModule : DeviceModule
	{
		/// <summary>
		/// Creates a node for managing <see cref="LedConfiguration"/> instances.
		/// </summary>
		/// <returns>A setup node.</returns>
		public override SetupNode Create()
		{
			// The module's favourite flag is handed on to the new node.
			return new LedConfigurationNode(IsFavorite);
		}
	}
}
