/*
 * Key type that identifies a CAN port resource by name, given directly or read back from a binary
 * stream; the static constructor registers its display name once, and CanPortRequirement later
 * looks it up.
 */
using System;
using System.IO;

namespace DordaVio.Toolset.Setups.CanPorts
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class CanPortKey : ResourceKey
    {
        /// <seealso cref="ResourceKey.ResourceKey()"/>
        static CanPortKey()
        {
            RegisterTypeDisplayName(typeof(CanPortKey), CanPortsResources.CanPortTypeName);
        }

        /// <seealso cref="ResourceKey.ResourceKey(string)"/>
        public CanPortKey(String name)
            : base(name)
        { }

        /// <seealso cref="ResourceKey.ResourceKey(BinaryReader)"/>
        public CanPortKey(BinaryReader reader)
            : base(reader)
        { }
    }
}
