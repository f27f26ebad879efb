using System;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Setups.LookupTables
{
	/// <summary>Represents the collection of values inside a <see cref="LookupTableAxis"/>.</summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
	public sealed class LookupTableAxisValueCollection : SetupElementCollection<VariableQuantityValue, LookupTableAxis>
	{
		#region Construction and Deconstruction

		internal LookupTableAxisValueCollection() : base( false ) { }

		#endregion Construction and Deconstruction

		#region Methods

		/// <summary>Adds a new entry to the collection.</summary>
		/// <remarks>
		/// If the collection is empty, the new entry keeps its default contents.
		/// If the collection is not empty, the new entry will have the value of the last entry in the collection.
		/// </remarks>
		public void Add()
		{
			if( IsReadOnly ) throw new NotEditableException();

			var item = CreateItem();
			if( Count > 0 )
			{
				// The new entry copies its neighbour, so a non-empty axis fails strict monotonic
				// validation until the entry is edited.
				item.Contents = this[ Count - 1 ].Contents;
			}

			AddItem( item );
		}

		public void Add( double value )
		{
			if( IsReadOnly )
			{
				throw new NotEditableException();
			}

			VariableQuantityValue item = CreateItem();
			item.Contents = value;

			AddItem( item );
		}

		#endregion Methods

		#region Properties

		/// <summary>
		/// The first pair of neighbours that differ decides the result. Example: 5, 5, 3, 4 gives
		/// true and 1, 2, 0 gives false. An empty collection, a single entry or all-equal entries
		/// give false.
		/// </summary>
		internal bool Inverted
		{
			get
			{
				bool inverted = false;
				double prevValue = double.NaN;
				foreach( VariableQuantityValue entry in this )
				{
					if( !double.IsNaN( prevValue ) )
					{
						if( entry.Contents > prevValue )
						{
							inverted = false;
							break;
						}

						if( entry.Contents < prevValue )
						{
							inverted = true;
							break;
						}
					}

					prevValue = entry.Contents;
				}

				return inverted;
			}
		}

		#endregion Properties

		#region SetupElementCollection implementation

		protected override VariableQuantityValue CreateItem()
		{
			// New entries take the first entry's quantity so all values on the axis share one
			// quantity.
			return new VariableQuantityValue( DataType.F64 )
			{
				Quantity = Count > 0 ? this[ 0 ].Quantity : default( Quantity )
			};
		}

		#endregion SetupElementCollection implementation
	}
}
