using System;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// Represents an interface for event information.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IEventInformation
    {
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        UInt32 Id { get; }
    }
}
