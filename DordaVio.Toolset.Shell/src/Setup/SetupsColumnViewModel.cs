/*
 * Pairs a setups grid column with a flag that says whether it is fixed. Both values are set once
 * in the constructor and never change, so no change notifications are raised.
 */
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
	/// <summary>
	/// Simplistic concrete implementation of <see cref="ISetupsColumnViewModel"/>
	/// </summary>
	sealed class SetupsColumnViewModel : NotifyPropertyChangedBase,
	                                                   ISetupsColumnViewModel
	{
		#region Constructors	
		public SetupsColumnViewModel(SetupsDataGridColumn column, bool isFixed)
		{
			Column = column;
			IsFixed = isFixed;
		}
		#endregion Constructors	
		
		#region Properties	
		public bool IsFixed { get; }
		public SetupsDataGridColumn Column { get; }
		#endregion Properties	
	}
}
