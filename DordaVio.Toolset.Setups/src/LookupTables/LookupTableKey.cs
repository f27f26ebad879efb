/*
 * Provides a resource key for lookup tables, built from a name or read from a stream. The static
 * constructor registers the key type's display name once.
 */
using System;
using System.IO;

namespace DordaVio.Toolset.Setups.LookupTables
{
	/// <summary>Represents a key to a lookup table resource.</summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
	public sealed class LookupTableKey : ResourceKey
	{
		#region Construction and Deconstruction

		static LookupTableKey()
		{
			RegisterTypeDisplayName( typeof( LookupTableKey ), LookupTablesResources.Name_LookupTableType );
		}

		public LookupTableKey( string name ) : base( name )
		{}

		public LookupTableKey( BinaryReader reader ) : base( reader )
		{ }

		#endregion Construction and Deconstruction
	}
}
