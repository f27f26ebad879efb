namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Setups.Streams;
    using System;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A renderer for multiplex identifier contents.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class MultiplexIdentifierContentRenderer : PacketContentRenderer
    {
        internal MultiplexIdentifierContentRenderer( MultiplexIdentifierContent content )
            : base( content )
        {
            Populate( content );
        }

        /// <summary>
        /// Gets the number of multiplex identifier states.
        /// </summary>
        public int NumberOfStates
        {
            get;
            private set;
        }

        /// <summary>
        /// Populates this renderer.
        /// </summary>
        /// <param name="content">
        /// The source of information.
        /// </param>
        private void Populate( MultiplexIdentifierContent content )
        {
            // Name and identifier are the same fixed label, so a packet is expected to hold at
            // most one identifier content to keep rows distinct.
            Name = ComparisonResources.MultiplexIdentifier;
            Identifier = ComparisonResources.MultiplexIdentifier;
            // The state count is copied as a plain number so it can be compared side by side.
            NumberOfStates = content.NumberOfStates;
        }
    }
}
