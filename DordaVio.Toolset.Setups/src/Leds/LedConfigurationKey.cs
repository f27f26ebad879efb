using System;
using System.IO;

namespace DordaVio.Toolset.Setups.Leds
{
	/// <summary>
	/// A <see cref="ResourceKey"/> for an LED configuration
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class LedConfigurationKey : ResourceKey
	{
		/// <summary>
		/// Initializes static members of the <see cref="LedConfigurationKey"/> class.
		/// </summary>
		static LedConfigurationKey()
		{
			// The display name is registered once, when the static constructor first runs.
			RegisterTypeDisplayName(typeof(LedConfigurationKey), LedsResources.LedConfigurationTypeName);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LedConfigurationKey"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		public LedConfigurationKey(string name)
			: base(name)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LedConfigurationKey"/> class.
		/// </summary>
		/// <param name="reader">The reader.</param>
		public LedConfigurationKey(BinaryReader reader)
			: base(reader)
		{
		}
	}
}
