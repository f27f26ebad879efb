using DordaVio.Toolset.Setups.Validators;
using System;


namespace DordaVio.Toolset.Setups.Functions
{
	/// <summary>
	/// A collection of polynomial coefficients
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public sealed class CoefficientCollection : SetupElementCollection<Coefficient, CoefficientsFunction>
	{
		/// <summary>
		/// Internal, so only code in this assembly can create the collection; the function
		/// constructor creates the one it holds.
		/// </summary>
		internal CoefficientCollection() { }

		/// <summary>
		/// Adds a new coefficient with the specified order
		/// </summary>
		/// <param name="order">The coefficient order</param>
		public void Add(int order) { AddItem(new Coefficient { Order = order }); }
	}
}
