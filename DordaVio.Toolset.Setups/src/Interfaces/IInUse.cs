using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Interface that indicates whether an item is used or whether it is currently
    /// non-existant (not instantiated as a child of its parent)
    /// </summary>
    public interface IInUse
    {
        /// <summary>
        /// Whether the item is used.
        /// </summary>
        bool InUse { get; }

        /// <summary>
        /// Whether the item's usage status is changed
        /// </summary>
        event EventHandler UsageChanged;
    }
}
