using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Exposes the currently selected columns to display in the setup VIEW along with their display order.
    /// </summary>
    public interface ISetupsColumnOptions
    {
        /// <summary>
        /// Selected columns of the setup VIEW.
        /// </summary>
        IEnumerable<SetupsDataGridColumn> SelectedColumns { get; }

        /// <summary>
        /// Fired when any changes occur to the columns selected. Without regards for changes to its order.
        /// </summary>
        event EventHandler SelectedColumnsChanged;

        /// <summary>
        /// Set the columns selected for display.
        /// </summary>
        /// <param name="selectedColumns">The collection of selected columns.</param>
        /// <returns>True if the call to set was accepted otherwise false.</returns>
        bool SetSelectedColumns(IEnumerable<SetupsDataGridColumn> selectedColumns);
    }
}
