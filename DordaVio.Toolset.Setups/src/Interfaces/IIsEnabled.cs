using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Any item that can be disabled (visually and controllably) expresses 
    /// the interface IIsEnabled in order that it can have its state consistently set by
    /// consumers (for SetupNode state, and for general resource items) 
    /// </summary>
    public interface IIsEnabled
    {
        /// <summary>
        /// Returns if the item is enabled.
        /// </summary>
        bool IsEnabled { get; }
        /// <summary>
        /// Occurs when the value of the IsEnabled property changes.
        /// </summary>
        event EventHandler IsEnabledChanged;
    }
}
