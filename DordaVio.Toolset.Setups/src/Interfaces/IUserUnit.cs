using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an interface for an object that can specify a user unit.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IUserUnit : IHasQuantity
    {
        /// <summary>
        /// Gets or sets the user unit (optional). If <c>null</c>, defaults to <see cref="Quantity" />.
        /// </summary>
        String UserUnit { get; set; }

        /// <summary>
        /// Occurs when <see cref="UserUnit" /> is changed.
        /// </summary>
        event EventHandler UserUnitChanged;
    }
}
