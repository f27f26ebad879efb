namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.Channels;
    using DordaVio.Toolset.Setups.Nodes;
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// A renderer for math nodes in a comparison.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class MathNodeRenderer : SetupNodeRenderer
    {
        internal MathNodeRenderer( MathNode node, string hash )
            : base( node, hash )
        {
            // Children are filled only when the node is not locked; a locked node keeps no channel
            // renderers and is compared through the hash passed to the base.
            if( !IsLocked )
            {
                Populate( node );
            }
        }

        /// <summary>
        /// Gets the hash code of any hidden protected content.
        /// </summary>
        public String HiddenProtectedChannelsHash
        {
            get;
            private set;
        }

        /// <summary>
        /// Populates this renderer's children using the specified <paramref name="node"/>.
        /// </summary>
        /// <param name="node">
        /// The source of data.
        /// </param>
        private void Populate( MathNode node )
        {
            // Figure out if we must show protected content
            ProtectionCode protectionCode = node.Setup.ResolveResource<ProtectionCode>( ProtectionCode.ChannelProtectionKey );
            // Protected content is shown only when the setup carries a protection code and the
            // current metadata context accepts it; a missing code always hides protected channels.
            bool showProtected = ( protectionCode != null ) && MetadataContext.Current.ShowProtectedContent( protectionCode.Code );

            int rawProtectedHash = 0;
            bool hasProtected = false;

            // Channels are visited in name order so the rendered children line up the same way
            // across the setups being compared.
            foreach( MathChannel channel in node.Channels.OrderBy( c => c.Name ) )
            {
                // If channel has protected content and we don't want to show it,
                // then only add it to the hash...
                if( channel.IsProtected && !showProtected )
                {
                    hasProtected = true;
                    // XOR makes the combined hash independent of visiting order, but two identical
                    // hidden channels cancel each other out to zero.
                    rawProtectedHash ^= MathChannelRenderer.GenerateHash( channel );
                }
                else
                {
                    // ...otherwise, add it normally
                    Children.Add( new MathChannelRenderer( channel, showProtected ) );
                }
            }

            // The property stays null when nothing was hidden, so a null value means no protected
            // channels were left out, not a zero hash.
            if( hasProtected )
            {
                // "X2" gives at least two upper-case hex digits, so a combined value of 10 shows
                // as "0A".
                HiddenProtectedChannelsHash = rawProtectedHash.ToString( "X2", CultureInfo.CurrentCulture );
            }
        }
    }
}
