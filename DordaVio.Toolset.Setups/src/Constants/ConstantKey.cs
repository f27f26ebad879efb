namespace DordaVio.Toolset.Setups.Constants
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A class representing the key of a constant.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class ConstantKey : ResourceKey
    {
        /// <summary>
        /// Initializes a new instance of the ConstantKey class.
        /// </summary>
        /// <param name="name">
        /// The name of the constant.
        /// </param>
        public ConstantKey( String name ) 
            : base( name )
        {
        }

        /// <summary>
        /// Initializes a new instance of the ConstantKey class.
        /// </summary>
        /// <param name="reader">
        /// The stream to read the information from.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="reader"/> is <c>null</c>.
        /// </exception>
        public ConstantKey( BinaryReader reader )
            : base( reader )
        {
        }
        
        /// <summary>
        /// Initializes the static elements of this type.
        /// </summary>
        static ConstantKey()
        {
            // Registers the display name once per type so keys read from a stream also show the
            // constant type name.
            RegisterTypeDisplayName( typeof( ConstantKey ), ConstantsResources.ConstantTypeName );
        }      
    }
}
