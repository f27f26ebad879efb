using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface that provides the notion whether the underlying item has unsaved changes.
    /// </summary>
    public interface IUnsavedChanges
    {
        /// <summary>
        /// Returns whether the item has unsaved changes.
        /// </summary>
        bool HasUnsavedChanges { get; }

        /// <summary>
        /// Indicates whether the item's unsaved changes state has changed.
        /// </summary>
        event EventHandler HasUnsavedChangesChanged;
    }
}
