using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface that indicates that a control is editable - it has a certain way of doing an IsEnabled,
    /// or another way of doing a ReadOnly or IsLocked Visibility
    /// </summary>
    public interface IEditable
    {
        /// <summary>
        /// Returns if the item is editable.
        /// </summary>
        bool IsEditable { get; }

        /// <summary>
        /// Raised whenever the IsEditable property changes.
        /// </summary>
        event EventHandler IsEditableChanged;
    }
}
