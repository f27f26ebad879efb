using System;

namespace DordaVio.Toolset.Setups.LookupTables
{
	/// <summary>
	/// Interface for a lookup table.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public interface ILookupTable
		: IResource, ISetupElement, Interfaces.IIsEnabled,
		System.ComponentModel.IDataErrorInfo,
		Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
		System.ComponentModel.INotifyPropertyChanged, Interfaces.ICanBeFixed,
		Interfaces.IEditable, Interfaces.IHasName, Interfaces.IExportable,
		Interfaces.IHasComment, Interfaces.IHasQuantity, Interfaces.IHasUserUnit,
		Interfaces.IHasUnit
	{
		/// <summary>
		/// Gets the first axis of the table.
		/// </summary>
		LookupTableAxis Axis1 { get; }
		/// <summary>
		/// Occurs after <see cref="Axis1"/> has changed.
		/// </summary>
		event EventHandler Axis1Changed;

		/// <summary>
		/// Gets the second axis of the table.
		/// </summary>
		LookupTableAxis Axis2 { get; }
		/// <summary>
		/// Occurs after <see cref="Axis2"/> has changed.
		/// </summary>
		event EventHandler Axis2Changed;

		/// <summary>
		/// Gets or sets the number of dimensions of the table.
		/// </summary>
		int Dimensions { get; set; }
		/// <summary>
		/// Occurs after <see cref="Dimensions"/> has changed.
		/// </summary>
		event EventHandler DimensionsChanged;

		/// <summary>
		/// Gets the table values.
		/// </summary>
		LookupTableValueCollection Values { get; }

		/// <summary>
		/// Builds the tree for evaluation.
		/// </summary>
		/// <returns></returns>
		Calibration.MathNode BuildEvaluationTree();
	}

	/// <summary>
	/// Interface for a lookup table axis.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public interface ILookupTableAxis
		: ISetupElement, Interfaces.IIsEnabled,
		System.ComponentModel.IDataErrorInfo,
		Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
		System.ComponentModel.INotifyPropertyChanged, Interfaces.IHasQuantity,
		Interfaces.IHasUnit, Interfaces.INameable, Interfaces.IHasName
	{
		/// <summary>
		/// Gets or sets the interpolation mode of the axis.
		/// </summary>
		Functions.LookupTableInterpolationMode InterpolationMode { get; set; }
		/// <summary>
		/// Occurs after <see cref="InterpolationMode"/> has changed.
		/// </summary>
		event EventHandler InterpolationModeChanged;

		/// <summary>
		/// Gets the axis data point values.
		/// </summary>
		LookupTableAxisValueCollection Values { get; }
	}
}
