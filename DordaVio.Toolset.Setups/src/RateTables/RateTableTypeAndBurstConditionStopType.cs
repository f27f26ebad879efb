using System;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.LookupTables;
// =================================================================
namespace DordaVio.Toolset.Setups.RateTables
{
	/// <summary>
	/// Specifies the type of a rate table.
	/// </summary>
	[EnumResourceManagerForLabels(typeof(RateTablesResources))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum RateTableType
	{
		/// <summary>
		/// Rate table is executed continuously.
		/// </summary>
		Continuous = 0,
		/// <summary>
		/// Rate table is executed conditionally (general conditional).
		/// </summary>
		[Obsolete("Use Continuous instead")]
		Conditional = 0,
		/// <summary>
		/// Rate table will always run, unless a condition holds it back.
		/// </summary>
		Always = 1,
		/// <summary>
		/// Rate table is to be used to trigger a burst of values after an event occurs.
		/// </summary>
		BurstEvents = 2,
		/// <summary>
		/// Rate table is to be used to trigger a burst of values after a condition becomes true.
		/// </summary>
		BurstConditions = 3
	}

	/// <summary>
	/// Specifies the mode in which condition is used to stop event/condition driven
	/// rate tables.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	[EnumResourceManagerForLabels(typeof(RateTablesResources))]
	public enum BurstConditionStopType
	{
		/// <summary>
		/// Stop signalling after the brust condition becomes false.
		/// </summary>
		AfterFalse,
		/// <summary>
		/// Stop signalling after the brust condition becomes true.
		/// </summary>
		AfterTrue
	}
}
