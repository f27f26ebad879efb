using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// Key used to uniquely identify an <see cref="Event"/> when setting <see cref="ResourceRequirement{TResource}.ResourceKey"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class EventKey : ResourceKey
    {
        static EventKey()
        {
            // This registers the display name that EventRequirement looks up for this key type.
            RegisterTypeDisplayName(typeof(EventKey), EventsResources.EventTypeName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventKey"/> class with the specified name.
        /// </summary>
        /// <param name="name">
        /// The name of the event.
        /// </param>
        public EventKey(String name)
            : base(name)
        {
            // Documented.
        }

        /// <summary>
        /// The key is read back from a stream written by the base class.
        /// </summary>
        public EventKey(BinaryReader reader)
            : base(reader)
        {
            // Documented.
        }
    }
}
