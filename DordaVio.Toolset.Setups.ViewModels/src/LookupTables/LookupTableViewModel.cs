/*
 * Presents a lookup table as an editable grid. Rows holds one row view model per displayed line
 * and is rebuilt from scratch whenever the Axis1 or Axis2 value collections change or Axis2 is
 * replaced. The add and remove commands only change the axis value collections, so the grid
 * updates through those collection events. Quantity and dimension events from the table and its
 * axes become property change notifications for the derived properties, using event args cached in
 * the constructor. Dispose detaches every handler attached here and clears LookupTable.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;

using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.LookupTables;
using DordaVio.Toolset.ViewModels;


namespace DordaVio.Toolset.Setups.ViewModels.LookupTables
{
	[System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public class LookupTableViewModel : ViewModelBase
	{
		#region Constructor / Destructor

		public LookupTableViewModel(LookupTable lookupTable)
			: base(lookupTable)
		{
			this.LookupTable = lookupTable;
			this.LookupTable.DimensionsChanged += new EventHandler(LookupTable_DimensionsChanged);
			this.LookupTable.QuantityChanged += new EventHandler(LookupTable_QuantityChanged);

			this.LookupTable.Axis1.QuantityChanged += new EventHandler(LookupTable_Axis1_QuantityChanged);
			this.LookupTable.Axis1.Values.CollectionChanged += new NotifyCollectionChangedEventHandler(LookupTable_Axis1_Values_CollectionChanged);

			this.LookupTable.Axis2Changed += new EventHandler(LookupTable_Axis2Changed);
			// Axis2 may be null, so its handlers are attached only through the helper that checks
			// for it.
			this.HookupToAxis2RelatedEvents();

			// Rows and the commands must exist before UpdateRows runs at the end, because it fills
			// Rows and sets IsExecuteDisabled on both remove commands.
			this.Rows = new ObservableCollection<LookupTableRowViewModel>();

			this.AddRowCommand = new ParameterlessCommand(this.AddRow);
			this.RemoveRowCommand = new ParameterlessCommand(this.RemoveRow);

			this.AddColumnCommand = new ParameterlessCommand(this.AddColumn);
			this.RemoveColumnCommand = new ParameterlessCommand(this.RemoveColumn);

			// Created once so the handlers reuse the same args for every notification.
			this.m_dimensionsModeChangedArgs = NotifyPropertyChangedBase.CreatePropertyChangedEventArgs(() => this.DimensionsMode);
			this.m_infoTextChangedArgs = NotifyPropertyChangedBase.CreatePropertyChangedEventArgs(() => this.InfoText);
			this.m_outputQuantityIsUserTypeChangedArgs = NotifyPropertyChangedBase.CreatePropertyChangedEventArgs(() => this.OutputQuantityIsUserType);
			this.m_axis1QuantityIsUserTypeChangedArgs = NotifyPropertyChangedBase.CreatePropertyChangedEventArgs(() => this.Axis1QuantityIsUserType);
			this.m_axis2QuantityIsUserTypeChangedArgs = NotifyPropertyChangedBase.CreatePropertyChangedEventArgs(() => this.Axis2QuantityIsUserType);
			this.m_axisQuantitiesAreUserTypeChangedArgs = NotifyPropertyChangedBase.CreatePropertyChangedEventArgs(() => this.AxisQuantitiesAreUserType);

			this.UpdateRows();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.LookupTable != null)
			{
				// Removing a newly created delegate works because delegates compare equal by
				// target and method, so this detaches the handler added in the constructor.
				this.LookupTable.DimensionsChanged -= new EventHandler(LookupTable_DimensionsChanged);
				this.LookupTable.QuantityChanged -= new EventHandler(LookupTable_QuantityChanged);

				this.LookupTable.Axis1.QuantityChanged -= new EventHandler(LookupTable_Axis1_QuantityChanged);
				this.LookupTable.Axis1.Values.CollectionChanged -= new NotifyCollectionChangedEventHandler(LookupTable_Axis1_Values_CollectionChanged);

				this.LookupTable.Axis2Changed -= new EventHandler(LookupTable_Axis2Changed);
				this.UnhookFromAxis2RelatedEvents();

				// Clearing the reference makes the null-guarded getters, such as
				// OutputQuantityIsUserType, return false afterwards.
				this.LookupTable = null;
			}

			base.Dispose(disposing);
		}

		#endregion

		#region LookupTable / DimensionsMode

		private void LookupTable_DimensionsChanged(object sender, EventArgs e)
		{
			// A change of Dimensions alters DimensionsMode and can switch which InfoText format
			// applies.
			this.OnPropertyChanged(this.m_dimensionsModeChangedArgs);
			this.OnPropertyChanged(this.m_infoTextChangedArgs);
		}

		private void LookupTable_QuantityChanged(object sender, EventArgs e)
		{
			this.OnPropertyChanged(this.m_infoTextChangedArgs);
			this.OnPropertyChanged(this.m_outputQuantityIsUserTypeChangedArgs);
		}

		private void LookupTable_Axis1_QuantityChanged(object sender, EventArgs e)
		{
			this.OnPropertyChanged(this.m_infoTextChangedArgs);
			this.OnPropertyChanged(this.m_axis1QuantityIsUserTypeChangedArgs);
			this.OnPropertyChanged(this.m_axisQuantitiesAreUserTypeChangedArgs);
		}

		private void LookupTable_Axis1_Values_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			this.UpdateRows();
		}

		private void HookupToAxis2RelatedEvents()
		{
			if (this.LookupTable.Axis2 != null)
			{
				this.LookupTable.Axis2.QuantityChanged += new EventHandler(LookupTable_Axis2_QuantityChanged);
				this.LookupTable.Axis2.Values.CollectionChanged += new NotifyCollectionChangedEventHandler(LookupTable_Axis2_Values_CollectionChanged);
			}
		}

		private void UnhookFromAxis2RelatedEvents()
		{
			if (this.LookupTable.Axis2 != null)
			{
				this.LookupTable.Axis2.QuantityChanged -= new EventHandler(LookupTable_Axis2_QuantityChanged);
				this.LookupTable.Axis2.Values.CollectionChanged -= new NotifyCollectionChangedEventHandler(LookupTable_Axis2_Values_CollectionChanged);
			}
		}

		private void LookupTable_Axis2Changed(object sender, EventArgs e)
		{
			this.OnPropertyChanged(this.m_infoTextChangedArgs);
			// Replacing Axis2 can affect every derived property, so all of them are announced
			// before Rows is rebuilt for the new columns.
			this.OnAllPropertiesChanged();
			this.UpdateRows();
		}

		private void LookupTable_Axis2_QuantityChanged(object sender, EventArgs e)
		{
			this.OnPropertyChanged(this.m_infoTextChangedArgs);
			this.OnPropertyChanged(this.m_axis2QuantityIsUserTypeChangedArgs);
			this.OnPropertyChanged(this.m_axisQuantitiesAreUserTypeChangedArgs);
		}

		private void LookupTable_Axis2_Values_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			this.UpdateRows();
		}

		public LookupTable LookupTable { get; private set; }

		public LookupTableDimensionsMode DimensionsMode
		{
			get
			{
				// A direct cast of the table's Dimensions number, so the enum member values must
				// equal the dimension numbers stored in the table.
				return (LookupTableDimensionsMode)this.LookupTable.Dimensions;
			}
			set
			{
				// Detaching before and reattaching after the change keeps the handlers on whatever
				// Axis2 the table holds once Dimensions is set, including none.
				this.UnhookFromAxis2RelatedEvents();
				this.LookupTable.Dimensions = (int)value;
				this.HookupToAxis2RelatedEvents();
			}
		}

		public string InfoText
		{
			get
			{
				// Falls back to the one-dimensional text when Axis2 is null, even in
				// two-dimensional mode.
				if (this.DimensionsMode == LookupTableDimensionsMode.TwoDimensional && this.LookupTable.Axis2 != null)
				{
					return string.Format(CultureInfo.CurrentCulture, LookupTablesResources.Format_2DLookupTableInfoText,
						this.LookupTable.Axis1.Quantity, this.LookupTable.Axis2.Quantity, this.LookupTable.Quantity);
				}
		
				return string.Format(CultureInfo.CurrentCulture, LookupTablesResources.Format_1DLookupTableInfoText,
						this.LookupTable.Axis1.Quantity, this.LookupTable.Quantity);
			}
		}

		public bool OutputQuantityIsUserType
		{
			get
			{
				return this.LookupTable != null &&
					this.LookupTable.Quantity == Quantity.UserType;
			}
		}

		public bool AxisQuantitiesAreUserType
		{
			get
			{
				// True when Axis1 is a user type and Axis2 is either absent or also a user type.
				// Without an Axis2, only Axis1 decides.
				return
					this.Axis1QuantityIsUserType &&
					(this.LookupTable.Axis2 == null || this.Axis2QuantityIsUserType);
			}
		}

		public bool Axis1QuantityIsUserType
		{
			get
			{
				return
					this.LookupTable != null &&
					this.LookupTable.Axis1 != null &&
					this.LookupTable.Axis1.Quantity == Quantity.UserType;
			}
		}

		public bool Axis2QuantityIsUserType
		{
			get
			{
				return
					this.LookupTable != null &&
					this.LookupTable.Axis2 != null &&
					this.LookupTable.Axis2.Quantity == Quantity.UserType;
			}
		}

		#endregion

		#region Rows

		public ObservableCollection<LookupTableRowViewModel> Rows { get; private set; }

		/// <summary>
		/// Rebuilds the whole grid. A two-dimensional table gets a header row at display index 0
		/// first, then rows for display indices 1 through the Axis1 value count. With 4 Axis1
		/// values, a two-dimensional table gets 5 rows and a one-dimensional table gets 4.
		/// </summary>
		private void UpdateRows()
		{
			this.Rows.Clear();

			if (this.LookupTable.Dimensions == 2)
			{
				this.Rows.Add(new LookupTableRowViewModel(this.LookupTable, 0));
			}

			for (int rowIndex = 1; rowIndex <= this.LookupTable.Axis1.Values.Count; rowIndex++)
			{
				this.Rows.Add(new LookupTableRowViewModel(this.LookupTable, rowIndex));
			}

			this.UpdateCanRemoveRow();
			this.UpdateCanRemoveColumn();
		}

		#endregion

		#region AddRow

		public ParameterlessCommand AddRowCommand { get; set; }

		private void AddRow()
		{
			// Rows are not touched here; the Axis1 CollectionChanged handler rebuilds them after
			// the value is added.
			this.LookupTable.Axis1.Values.Add();
		}

		#endregion

		#region RemoveRow

		public ParameterlessCommand RemoveRowCommand { get; set; }

		private void RemoveRow()
		{
			// Removes the last Axis1 value; whether the command is allowed is set by
			// UpdateCanRemoveRow.
			this.LookupTable.Axis1.Values.RemoveAt(this.LookupTable.Axis1.Values.Count - 1);
		}

		private void UpdateCanRemoveRow()
		{
			// Rows.Count includes the header row in two-dimensional tables. Removal is therefore
			// disabled at one Axis1 value there and at two Axis1 values in a one-dimensional
			// table.
			this.RemoveRowCommand.IsExecuteDisabled = this.Rows.Count <= 2;
		}

		#endregion

		#region AddColumn

		public ParameterlessCommand AddColumnCommand { get; set; }

		private void AddColumn()
		{
			// Like AddRow, this relies on the Axis2 CollectionChanged handler to rebuild Rows, and
			// it needs the table to have an Axis2.
			this.LookupTable.Axis2.Values.Add();
		}

		#endregion

		#region RemoveColumn

		public ParameterlessCommand RemoveColumnCommand { get; set; }

		private void RemoveColumn()
		{
			this.LookupTable.Axis2.Values.RemoveAt(this.LookupTable.Axis2.Values.Count - 1);
		}

		private void UpdateCanRemoveColumn()
		{
			// Rows[0] holds a leading header cell plus one entry per column, so a count of 2 means
			// a single column is left. In a one-dimensional table the first row always has 2
			// entries, so column removal stays disabled there. Reading Rows[0] requires at least
			// one row.
			this.RemoveColumnCommand.IsExecuteDisabled = this.Rows[0].Values.Count <= 2;
		}

		#endregion

		#region Members

		/// <summary>
		/// Cached args passed to OnPropertyChanged by the table and axis event handlers.
		/// </summary>
		private readonly PropertyChangedEventArgs m_dimensionsModeChangedArgs;
		private readonly PropertyChangedEventArgs m_infoTextChangedArgs;
		private readonly PropertyChangedEventArgs m_outputQuantityIsUserTypeChangedArgs;
		private readonly PropertyChangedEventArgs m_axis1QuantityIsUserTypeChangedArgs;
		private readonly PropertyChangedEventArgs m_axis2QuantityIsUserTypeChangedArgs;
		private readonly PropertyChangedEventArgs m_axisQuantitiesAreUserTypeChangedArgs;

		#endregion
	}
}
