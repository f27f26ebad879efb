using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an implementation that exposes a <see cref="Length" />.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasLength
    {
        /// <summary>
        /// Gets or sets the length.
        /// </summary>
        Int32 Length { get; set; }

        /// <summary>
        /// Occurs when <see cref="Length" /> is changed.
        /// </summary>
        event EventHandler LengthChanged;
    }
}
