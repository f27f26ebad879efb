using System;
using System.Collections.ObjectModel;
using Qualefen.UI;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Provides options to change the columns displayed and their order for the parent VIEW.
    /// </summary>
    public interface ISetupsColumnOptionsViewModel
    {
        /// <summary>
        /// Columns that are currently in use.
        /// </summary>
        ObservableCollection<ISetupsColumnViewModel> ColumnsInUse { get; }

        /// <summary>
        /// Columns that are currently in use that are selected.
        /// </summary>
        ObservableCollection<ISetupsColumnViewModel> SelectedColumnsInUse { get; }

        /// <summary>
        /// Columns that are available for use.
        /// </summary>
        ObservableCollection<SetupsDataGridColumn> AvailableColumns { get; }

        /// <summary>
        /// Columns that are available for use that are selected.
        /// </summary>
        ObservableCollection<SetupsDataGridColumn> SelectedAvailableColumns { get; }

        /// <summary>
        /// Command to add selected items to bound metadata.
        /// </summary>
        SimpleCommand AddCommand { get; }

        /// <summary>
        /// Command to move selected items up the bound list.
        /// </summary>
        SimpleCommand MoveUpCommand { get; }

        /// <summary>
        /// Command move selected items down the bound list.
        /// </summary>
        SimpleCommand MoveDownCommand { get; }

        /// <summary>
        /// Command to remove selected items from the bound list.
        /// </summary>
        SimpleCommand RemoveCommand { get; }

        /// <summary>
        /// Fired when the options should close, true if the columns should update otherwise false.
        /// </summary>
        event EventHandler<bool> Closed;
    }
}
