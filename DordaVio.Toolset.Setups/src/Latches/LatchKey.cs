/*
 * A resource key that identifies a latch, built either from a name or by reading it back from a
 * binary stream, both through ResourceKey.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Latches
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "LatchKey")]
    public sealed class LatchKey : ResourceKey
    {
        /// <summary>
        /// Runs once before LatchKey is first used and registers its display name, so
        /// ResourceKey.GetTypeDisplayName can show the latch text for this key type.
        /// </summary>
        static LatchKey()
        {
            RegisterTypeDisplayName(typeof(LatchKey), LatchesResources.LatchTypeName);
        }

        public LatchKey(String name)
            : base(name)
        { }

        public LatchKey(BinaryReader reader)
            : base(reader)
        { }
    }
}
