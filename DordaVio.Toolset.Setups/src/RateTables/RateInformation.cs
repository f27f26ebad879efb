using System;
using System.Diagnostics;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.RateTables
{
    /// <summary>
    /// Contains information about the rate that has been set for a specific channel.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", error: false )]
    [DebuggerDisplay( "{Key.Name}: {Rate}" )]
    public sealed class RateInformation
    {
        /// <summary>
        /// This constructor leaves Rate at zero, which means no custom rate has been set for the
        /// channel.
        /// </summary>
        internal RateInformation( ChannelKey key )
        {
            if( key == null ) {
                throw new ArgumentNullException( "key" );
            }

            Key = key;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="RateInformation"/> class.
        /// </summary>
        /// <param name="key">The key to the channel the rate information is about</param>
        /// <param name="rate">The rate in Hz</param>
        public RateInformation( ChannelKey key, Int32 rate )
            : this( key )
        {
            // A public caller has to give a positive rate; zero is kept for the internal "not set"
            // case.
            if( rate <= 0 ) {
                throw new ArgumentOutOfRangeException( "rate" );
            }

            Rate = rate;
        }

        /// <summary>
        /// Gets the key to the channel this rate information is about
        /// </summary>
        public ChannelKey Key { get; private set; }

        /// <summary>
        /// Gets the rate in Hz for this channel
        /// </summary>
        /// <remarks>
        /// If this value is zero then no custom rate has been set for the
        /// channel.
        /// </remarks>
        public Int32 Rate { get; internal set; }
    }
}
