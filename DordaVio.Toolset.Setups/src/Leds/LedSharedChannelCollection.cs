using System;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// Collection of fixed channels used to encapsulate common functionality for cluster inputs and configuration conditions
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    internal sealed class LedSharedChannelCollection<TChannel> : SetupElementCollection<TChannel, LedConfigurationNode> where TChannel : Channel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LedSharedChannelCollection{TChannel}"/> class.
        /// </summary>
        internal LedSharedChannelCollection()
            : base( false )
        {
        }

        /// <summary>
        /// Adds a channel to the collection.
        /// </summary>
        /// <param name="channel">Channel to add to the collection</param>
        internal void Add( TChannel channel )
        {
            // There is no read-only check here, unlike the public edit methods; only internal code
            // adds these shared channels.
            AddItem( channel );
        }
    }
}
