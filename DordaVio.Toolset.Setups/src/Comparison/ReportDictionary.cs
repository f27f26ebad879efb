using System.Collections.Generic;

namespace DordaVio.Toolset.Setups.Comparison
{
	/// <summary>
	/// Named values of a part of a comparison report (e.g. the entries of a rate table), compared name by name.
	/// </summary>
	public sealed class ReportDictionary : Dictionary<string, string>
	{
	}
}
