using System;

namespace DordaVio.Toolset.Setups.Lin
{
	/// <summary>
	/// Specifies the type of a Lin port.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public enum LinPortMode
	{
		/// <summary>
		/// The Lin port is a master.
		/// </summary>
		Master,
		/// <summary>
		/// The Lin port is a slave.
		/// </summary>
		Slave
	}
}
