using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an implementation that has a <see cref="Unit" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasUnit
    {
        /// <summary>
        /// Gets or sets the unit.
        /// </summary>
        Unit Unit { get; set; }

        /// <summary>
        /// Occurs when <see cref="Unit" /> has changed.
        /// </summary>
        event EventHandler UnitChanged;
    }
}
