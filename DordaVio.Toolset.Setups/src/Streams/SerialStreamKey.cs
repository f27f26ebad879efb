using System.Diagnostics.CodeAnalysis;
using System;
using System.IO;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// The key for a <see cref="SetupNodeCollection&lt;SerialStream&gt;"/>. These keys identify individual <see cref="SerialStream"/>s
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class SerialStreamKey : ResourceKey
    {
        /// <summary>
        /// Registers this key type with the type manager
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1810:InitializeReferenceTypeStaticFieldsInline",
            Justification="We must have a static constructor in order to register initialization code. " +
            "It needs to be right after the definition of the new type in the stream file")]
        static SerialStreamKey()
        {
            // Runs once before the first use of this type, so every SerialStreamKey shown to the
            // user carries the localized serial stream type name; the justification requires this
            // constructor to sit right after the type definition.
            ResourceKey.RegisterTypeDisplayName(typeof(SerialStreamKey), StreamsResources.SerialStreamTypeName);
        }

        /// <summary>
        /// Creates a new <see cref="SerialStreamKey"/>
        /// </summary>
        /// <param name="name">the name of a <see cref="SerialStream"/></param>
        public SerialStreamKey(string name) : base(name) { }

        /// <summary>
        /// Creates a new <see cref="SerialStreamKey"/> from a file
        /// </summary>
        /// <param name="reader">the file to read the key from</param>
        public SerialStreamKey(BinaryReader reader) : base(reader) { }
    }
}
