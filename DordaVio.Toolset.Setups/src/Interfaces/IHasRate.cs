using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents a <see cref="SetupElement" /> that exposes a <c>Rate</c> value.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasRate
    {
        /// <summary>
        /// Gets or sets the rate.
        /// </summary>
        Int32 Rate { get; set; }

        /// <summary>
        /// Occurs when <see cref="Rate" /> is changed.
        /// </summary>
        event EventHandler RateChanged;
    }
}
