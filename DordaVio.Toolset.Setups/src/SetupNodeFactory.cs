using System;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Creates setup nodes of one type, for the nodes users can add to a folder.
	/// </summary>
	public abstract class SetupNodeFactory
	{
		/// <summary>Creates a new node.</summary>
		public abstract SetupNode Create();

		/// <summary>Gets the type of the nodes created, as stored in setup files.</summary>
		public abstract Guid NodeType { get; }

		/// <summary>Gets the name of the nodes created shown to users.</summary>
		public abstract string NodeName { get; }
	}
}
