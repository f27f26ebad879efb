using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.ShiftLights
{
    /// <summary>
    /// Represents a collection of <see cref="ShiftLightInformation"/> instances, identified by keys of type <see cref="ShiftLightKey"/>.
    /// </summary>
    [SuppressMessage( "Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix" )]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ShiftLightInformationCache : InformationCacheDictionary< ShiftLightKey, ShiftLightInformation >
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShiftLightInformationCache"/> class.
        /// </summary>
        public ShiftLightInformationCache( )
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShiftLightInformationCache"/> class.
        /// </summary>
        /// <param name="original">The original.</param>
        [SuppressMessage( "Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode" )]
        public ShiftLightInformationCache( ShiftLightInformationCache original )
            : base( original )
        { }

        /// <summary>
        /// Raises the PrepareForCompilation method.
        /// </summary>
        protected override void OnPrepareForCompilation( )
        {
            // The base step runs before the cache is cleared.
            base.OnPrepareForCompilation( );

            // A writable cache is emptied so entries from an earlier compilation do not carry
            // over. A read-only cache keeps its entries.
            if( !IsReadOnly )
                Clear( );
        }
    }
}
