using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an implementation that allows the consumer to assign a description.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasDescription
    {
        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        String Description { get; set; }

        /// <summary>
        /// Occurs when <see cref="Description" /> has changed.
        /// </summary>
        event EventHandler DescriptionChanged;
    }
}
