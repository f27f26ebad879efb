using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an interface for an implementation that has a <see cref="Timeout" /> value.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasTimeout
    {
        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        TimeSpan Timeout { get; set; }

        /// <summary>
        /// Occurs when <see cref="Timeout" /> is changed.
        /// </summary>
        event EventHandler TimeoutChanged;
    }
}
