/*
 * Exposes a lookup table math input for editing. It adds whether the input's quantity is the user
 * type and the user unit of the lookup table the input refers to. Both values are computed on each
 * read; the QuantityChanged subscription only tells bindings to read them again, and Dispose
 * removes it.
 */
using System;
using System.ComponentModel;

using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.LookupTables;
using DordaVio.Toolset.ViewModels;


namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
	[System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public sealed class LookupTableMathInputDataViewModel : ViewModelBase
	{
		#region Constructor / Destructor

		public LookupTableMathInputDataViewModel(LookupTableMathInputData input)
			: base(input)
		{
			if (input == null)
			{
				throw new ArgumentNullException("input");
			}

			this.Input = input;
			this.Input.QuantityChanged += this.Input_QuantityChanged;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.Input.QuantityChanged -= this.Input_QuantityChanged;
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Input

		public LookupTableMathInputData Input { get; private set; }

		private void Input_QuantityChanged(object sender, EventArgs e)
		{
			this.OnPropertyChanged(LookupTableMathInputDataViewModel.s_isUserType);
			this.OnPropertyChanged(LookupTableMathInputDataViewModel.s_userUnit);
		}

		#endregion
		
		#region IsUserType / UserUnit

		public bool IsUserType
		{
			get { return this.Input.Quantity == Quantity.UserType; }
		}

		public string UserUnit
		{
			get
			{
				// Resolves the referenced table through the input's setup. If the result is not a
				// LookupTable, or its UserUnit is null, the empty string is returned.
				var userUnit = this.Input.Setup.ResolveResource(this.Input.LookupTable) as LookupTable;
				return ((userUnit != null) ? userUnit.UserUnit : null) ?? string.Empty;
			}
		}

		/// <summary>
		/// Static because the args carry only a property name and can be shared by all instances.
		/// </summary>
		private static readonly PropertyChangedEventArgs s_isUserType = new PropertyChangedEventArgs("IsUserType");

		private static readonly PropertyChangedEventArgs s_userUnit = new PropertyChangedEventArgs("UserUnit");

		#endregion
	}
}
