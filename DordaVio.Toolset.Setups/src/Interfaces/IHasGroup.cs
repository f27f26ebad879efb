using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an implementation that allows the consumer to assign a group.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasGroup
    {
        /// <summary>
        /// Gets or sets the group.
        /// </summary>
        String Group { get; set; }

        /// <summary>
        /// Occurs when <see cref="Group" /> has changed.
        /// </summary>
        event EventHandler GroupChanged;
    }
}
