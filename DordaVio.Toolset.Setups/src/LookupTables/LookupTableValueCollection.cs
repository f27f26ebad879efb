using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Setups.LookupTables
{
	/// <summary>
	/// Collection of populated lookup table cells containing the contents for each array index
	/// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public sealed class LookupTableValueCollection : SetupElementCollection<LookupTableValue, LookupTable>
	{
		/// <summary>
		/// Only instantiate collection from with in the Setups assembly
		/// </summary>
		internal LookupTableValueCollection()
			: base( false )
		{
		}

		/// <summary>
		/// Add a new value
		/// </summary>
		/// <param name="row">Row in the table</param>
		/// <param name="column">Column in the table</param>
		/// <param name="value">Value to be stored</param>
		public void Add( int row, int column, double value )
		{
			// Values are added without an undo token, unlike the debug channel and math
			// collections, so adding a cell is not recorded as its own undoable step.
			if ( IsReadOnly )
			{
				throw new NotEditableException();
			}

			LookupTableValue newValue = CreateItem();
			newValue.Row = row;
			newValue.Column = column;
			newValue.Contents = value;
			// Each new cell takes the quantity of the last cell already present, so all cells
			// share one quantity; the first cell keeps its default quantity.
			if ( Count > 0 )
			{
				LookupTableValue lastValue = this[Count - 1];
				newValue.SetQuantity( lastValue.Quantity );
			}

			AddItem( newValue );
		}

		/// <summary>
		/// Create a new node of the specified type
		/// </summary>
		/// <returns></returns>
		protected override LookupTableValue CreateItem()
		{
			return new LookupTableValue();
		}
	}
}
