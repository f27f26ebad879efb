/*
 * Registers a factory for LookupTable under a fixed type GUID. It supplies a new table named
 * "LookupTable", a library category with its icon, and a display name, and it accepts only the
 * exact LookupTable type. The private constructor means the only instance is the one passed to
 * Register.
 */
using System;
using DordaVio.Toolset.Libraries;

namespace DordaVio.Toolset.Setups.LookupTables 
{
	/// <summary>Factory for creating <see cref="LookupTable"/> instances.</summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
	internal sealed class LookupTableFactory : SetupElementFactory<LookupTable>
	{
		public static void Register()
		{
			Register( LookupTableFactory.s_lookupTableType, new LookupTableFactory() );
		}

		private static readonly Guid s_lookupTableType = new Guid( "{99F46962-90E2-4640-82C9-4092C355487B}" );

		private LookupTableFactory() { }

		protected override void RegisterLibraryCategory() 
		{

			LibraryCategories.RegisterCategory( LookupTable.LibraryCategory,
			                                    LookupTablesResources.LibraryCategory_LookupTable,
			                                    MetadataSpecificApp.LoadImage( typeof( LookupTableFactory ).Assembly,
			                                                     "LookupTables/Images/LookupTable.png" ) );
		}

		protected override LookupTable Create()
		{
			return new LookupTable( "LookupTable" );
		}

		protected override string Name =>
			LookupTablesResources.Name_LookupTableType;

		/// <summary>
		/// A derived type fails this test, because the comparison uses type equality.
		/// </summary>
		protected sealed override bool CanCreate( Type type )
		{
			return type == typeof( LookupTable );
		}
	}
}
