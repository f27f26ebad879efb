/*
 * Builds the cell list for one displayed row of a lookup table grid, once, when the row is
 * constructed. Display row 0 of a two-dimensional table is the column header row. Every other
 * display row n shows Axis1 value n-1 as its row header, followed by the table values stored at
 * row n-1.
 */
using System.Linq;
using System.Collections.ObjectModel;

using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.LookupTables;
using DordaVio.Toolset.ViewModels;


namespace DordaVio.Toolset.Setups.ViewModels.LookupTables
{
	[System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public class LookupTableRowViewModel : NotifyPropertyChangedBase
	{
		#region Constructor / Destructor

		public LookupTableRowViewModel(LookupTable lookupTable, int displayRowIndex)
		{
			this.LookupTable = lookupTable;
			this.DisplayRowIndex = displayRowIndex;

			this.Values = new ObservableCollection<Value>();
			this.UpdateValues();
		}

		#endregion

		#region LookupTable / RowIndex / Values

		public LookupTable LookupTable { get; private set; }

		public int DisplayRowIndex { get; private set; }

		/// <summary>
		/// Filled only by UpdateValues from the constructor. A changed table is shown by creating
		/// new row view models, not by refreshing this one.
		/// </summary>
		public ObservableCollection<Value> Values { get; private set; }

		#endregion

		#region Implementation

		private void UpdateValues()
		{
			this.Values.Clear();

			// Only a two-dimensional table has a header row; its first entry is null because the
			// top-left cell heads neither a row nor a column.
			if (this.DisplayRowIndex == 0 && this.LookupTable.Dimensions == 2)
			{
				// Add empty top-left cell for column headers.
				this.Values.Add(null);

				// Add normal cells for axis2 values.
				foreach (VariableQuantityValue axis2Value in this.LookupTable.Axis2.Values)
				{
					this.Values.Add(axis2Value);
				}
			}
			else
			{
				// Value for row header (axis1 value).
				this.Values.Add(this.LookupTable.Axis1.Values[this.DisplayRowIndex - 1]);

				// Cell values.
				int columnCount = this.LookupTable.Dimensions == 2 ? this.LookupTable.Axis2.Values.Count : 1;

				for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
				{
					// Single demands exactly one stored value per row and column pair, so a
					// missing or duplicated cell throws. For a two-dimensional table with 3 Axis2
					// values, display row 2 yields Axis1.Values[1] and then the values at (1,0),
					// (1,1) and (1,2), so Values holds 4 entries.
					this.Values.Add(this.LookupTable.Values.Single(v => v.Row == this.DisplayRowIndex - 1 && v.Column == columnIndex));
				}
			}
		}


		#endregion
	}
}
