using System;
using System.IO;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// A unique key for a <see cref="CanStream"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class CanStreamKey : ResourceKey
    {
        /// <summary>
        /// Initializes static members of the <see cref="CanStreamKey"/> class.
        /// </summary>
        static CanStreamKey()
        {
            // This runs once, before the first CanStreamKey is used, so the display name is
            // registered for the type before any key exists.
            ResourceKey.RegisterTypeDisplayName(typeof(CanStreamKey), StreamsResources.CanStreamTypeName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CanStreamKey"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public CanStreamKey(String name)
            : base(name)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CanStreamKey"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public CanStreamKey(BinaryReader reader)
            : base(reader)
        {
        }
    }
}
