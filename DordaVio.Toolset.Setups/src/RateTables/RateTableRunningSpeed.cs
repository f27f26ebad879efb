using System;
using DBC=System.Diagnostics.Contracts.Contract;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.LookupTables;
// =================================================================
namespace DordaVio.Toolset.Setups.RateTables
{
	/// <summary>
	/// Specifies the running speed.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum RateTableRunningSpeed
	{
		/// <summary>
		/// Rate table might run at rates above 1 kHz.
		/// </summary>
		HighSpeed,
		/// <summary>
		/// Rate table will only run at or below 1 kHz.
		/// </summary>
		StandardSpeed
	}
}
