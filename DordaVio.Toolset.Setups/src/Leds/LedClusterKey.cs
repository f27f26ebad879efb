/*
 * Resource key that identifies an LED cluster by name. Its static constructor registers a display
 * name, and a second constructor reads the key from a binary stream.
 */
using System;
using System.IO;
using System.Windows;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Leds {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedClusterKey : ResourceKey {
        static LedClusterKey() {
            RegisterTypeDisplayName(typeof(LedClusterKey), LedsResources.LedClusterTypeName);
        }

        public LedClusterKey(string name)
            : base(name) {
        }

        public LedClusterKey(BinaryReader reader) : base(reader) { }
    }
}
