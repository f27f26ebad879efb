using System;
using System.IO;

namespace DordaVio.Toolset.Setups.ShiftLights
{
    /// <summary>
    /// Represents a <see cref="ResourceKey"/> for a <see cref="ShiftLight"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ShiftLightKey : ResourceKey
    {
        /// <summary>
        /// Initializes the <see cref="ShiftLightKey"/> class.
        /// </summary>
        static ShiftLightKey( )
        {
            // Registers the display name for this key type. It runs once, before the first
            // ShiftLightKey is created or any static member is used.
            RegisterTypeDisplayName( typeof( ShiftLightKey ), ShiftLightsResources.ShiftLightResourceTypeName );
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShiftLightKey"/> class.
        /// </summary>
        /// <param name="name">The name of the resource.</param>
        public ShiftLightKey( string name )
            : base(name)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShiftLightKey"/> class.
        /// </summary>
        /// <param name="reader">The reader from which the key is deserialized.</param>
        /// <exception cref="IOException">
        /// Thrown if the reader contains unexpected data.
        /// </exception>
        public ShiftLightKey( BinaryReader reader )
            : base( reader )
        { }
    }
}
