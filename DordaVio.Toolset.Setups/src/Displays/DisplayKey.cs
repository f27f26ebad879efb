using System;
using System.IO;

namespace DordaVio.Toolset.Setups.Displays
{
    /// <summary>
    /// Represents a display definition in setup metadata.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class DisplayKey : ResourceKey
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DisplayKey"/> class.
        /// </summary>
        /// <param name="name">
        /// A string containing the key name.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Thrown if <see paramref="name"/> is an empty string.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// Thrown if <see paramref="name"/> is null.
        /// </exception>
        public DisplayKey(string name)
            : base(name)
        {
        }

        /// <inheritdoc/>
        public DisplayKey(BinaryReader reader)
            : base(reader)
        {
        }
    }
}
