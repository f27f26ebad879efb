using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an implementation that has a <see cref="Unit" /> and a <see cref="UserUnit" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasUserUnit : IHasUnit
    {
        /// <summary>
        /// Gets or sets the user unit.
        /// </summary>
        String UserUnit { get; set; }

        /// <summary>
        /// Occurs when <see cref="UserUnit" /> is changed.
        /// </summary>
        event EventHandler UserUnitChanged;
    }
}
