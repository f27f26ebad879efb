using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an interface for an object that has a <see cref="Quantity" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasQuantity
    {
        /// <summary>
        /// Gets the <see cref="Quantity" />.
        /// </summary>
        Quantity Quantity { get; }

        /// <summary>
        /// Occurs when <see cref="Quantity" /> is changed.
        /// </summary>
        event EventHandler QuantityChanged;
    }
}
