using System.Collections.Generic;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// Encapsulates information about an event
    /// </summary>
    public interface IEventInformation
    {
        /// <summary>
        /// Gets the name of the event
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the descriptive text for the event
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets a value indicating whether this event is protected
        /// </summary>
        bool IsProtected { get; }

        /// <summary>
        /// Gets the associated event groups
        /// </summary>
        IEnumerable<string> Groups { get; }
    }
}
