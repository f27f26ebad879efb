using System;
namespace DordaVio.Toolset.Setups.Validators
{
	/// <summary>
	/// Indicates the mode of comparison.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum ComparisonKind
	{
		/// <summary>
		/// Values must be strictly greater than the threhsold
		/// </summary>
		StrictlyGreaterThan,
		/// <summary>
		/// Values must be greater than or equal to the threshold
		/// </summary>
		GreaterThanOrEqualTo,
		/// <summary>
		/// Values must be strictly lower than the threshold
		/// </summary>
		StrictlyLessThan,
		/// <summary>
		/// Values must be lower than or equal to the threshold
		/// </summary>
		LessThanOrEqualTo,
		/// <summary>
		/// Values must be equal to the threshold
		/// </summary>
		EqualTo,
		/// <summary>
		/// Values should not be equal to the threshold
		/// </summary>
		NotEqualTo
	}
	
	/// <summary>
	/// Indicates any additinal rate that are not taken into account.
	/// </summary>
	[Flags]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum RateValidationAdditionalRates
	{
		/// <summary>
		/// Flag values that can be combined with bitwise OR. For example, OffAndMaximum is 1 | 2 =
		/// 3. None must stay 0 so that "no extra rates" tests as no bits set.
		/// </summary>
		None = 0,
		Off = 1,
		Maximum = 2,
		OffAndMaximum = Off | Maximum
	}
}
