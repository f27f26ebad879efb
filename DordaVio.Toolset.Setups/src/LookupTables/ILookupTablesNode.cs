using System;
using System.ComponentModel;
// =================================================================
namespace DordaVio.Toolset.Setups.LookupTables
{
	/// <summary>
	/// Interface for the lookup tables setup node.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public interface ILookupTablesNode
		: IPersistableSetupNode, ISetupNode, ISetupElement,
		Interfaces.IIsEnabled,
		System.ComponentModel.IDataErrorInfo,
		Interfaces.IInUse, System.ComponentModel.INotifyDataErrorInfo,
		System.ComponentModel.INotifyPropertyChanged, Interfaces.IDebug,
		Interfaces.IFavorite, Interfaces.IHasName,
		Interfaces.IVisibility<SetupNodeVisibility>, Interfaces.IExportable,
		Interfaces.IImportable
	{
		/// <summary>
		/// Gets value indicating if this collection of lookup tables can be edited.
		/// </summary>
		bool IsEditable { get; }

		/// <summary>
		/// Gets the setup node lookup tables.
		/// </summary>
		LookupTableCollection LookupTables { get; }
	}
}
