namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Setups.Streams;
    using System;
    using System.Globalization;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A renderer for multiplex region contents.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class MultiplexedRegionContentRenderer : PacketContentRenderer
    {
        internal MultiplexedRegionContentRenderer( MultiplexedRegionContent content )
            : base( content )
        {
            Populate( content );
        }

        /// <summary>
        /// Populates this renderer.
        /// </summary>
        /// <param name="content">
        /// The source of information.
        /// </param>
        private void Populate( MultiplexedRegionContent content )
        {
            // Name and ID are region name and the start and the length of this content only
            Name = string.Format( CultureInfo.CurrentCulture, ComparisonResources.MultiplexedRegionContentNameFormat, content.Name, content.Start, content.Length );
            // Two regions with the same start and length are treated as the same row even when
            // their names differ.
            Identifier = string.Format( CultureInfo.CurrentCulture, ComparisonResources.MultiplexedRegionContentNameFormat, ComparisonResources.MultiplexRegion, content.Start, content.Length );

            // Each sequence becomes a child in the order the content lists them.
            foreach( MultiplexSequence sequence in content.Sequences )
            {
                Children.Add( new MultiplexSequenceRenderer( sequence ) );
            }
        }
    }
}
