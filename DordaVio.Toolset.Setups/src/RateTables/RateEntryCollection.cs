using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.RateTables
{
    /// <summary>
    /// Represents a collection of rate entries that can be stored in a rate table.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", error: false )]
    public sealed class RateEntryCollection : SetupElementCollection<RateEntry, RateTable>
    {
        // Only rate table can create us
        internal RateEntryCollection()
            : base( supportUniqueChildNameHackForBackCompat: true )
        {

        }

        /// <summary>
        /// Adds the specified channel for sampling at the specified rate.
        /// </summary>
        /// <param name="channel">The channel that should be sampled</param>
        /// <param name="rate">The rate the channel should be sampled at</param>
        public void Add( ChannelKey channel, Int32 rate )
        {
            // The null check comes before the read-only check, so a null channel is reported even
            // on a read-only collection.
            if( channel == null ) {
                throw new ArgumentNullException( "channel" );
            }

            if( IsReadOnly ) {
                throw new NotEditableException();
            }

            RateEntry entry;
            using( var token = GetUndoToken( RateTablesResources.AddRateEntryUndoToken ) ) {

                // we must take the parent into account when checking rate and validity
                entry = new RateEntry( Parent.MaximumRate ) { Channel = channel, Rate = rate };
                // Entries are kept sorted by channel key only; the rate plays no part in the
                // ordering.
                var index = this.BinarySearch( entry, comparer: s_comparer );

                // A negative result is the bitwise complement of the insertion point that keeps
                // the order.
                if (index < 0)
                {
                    this.InsertItem(~index, entry);
                }
                else
                {
                    // A channel that is already present keeps its entry, which takes the new
                    // rate.
                    this[index].Rate = rate;
                }
            }
        }

        private readonly static IComparer<RateEntry> s_comparer = new RateEntryComparer();
        /// <summary>
        /// Null sorts before any entry; two non-null entries compare by channel key alone.
        /// </summary>
        sealed class RateEntryComparer : IComparer<RateEntry>
        {
            #region Implementation of System.Collections.Generic.IComparer<in RateEntry>

            public int Compare(RateEntry x, RateEntry y)
            {
                if( x == null ) {
                    return y == null ? 0 : -1;
                }

                return y == null ? 1 : ResourceKeyComparer<ChannelKey>.Default.Compare( x.Channel, y.Channel );
            }

            

            #endregion
        }

        // creates a new instance of the child element
        protected override RateEntry CreateItem()
        {
            // Entries made here take the parent's current maximum, so a later change to the
            // parent's maximum does not update them.
            return new RateEntry( Parent.MaximumRate );
        }

        // returns a name for the child so that it can be validated
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override string GetChildName( RateEntry item )
        {
            // The channel name doubles as the child name for uniqueness checks, so the entry must
            // have a channel.
            return item.Channel.Name;
        }

        /// <summary>
        /// Attempts to get the rate entry mapped to by the specified key.
        /// </summary>
        /// <param name="key">The key to the channel to find</param>
        /// <param name="entry">If the channel was found, this is that entry, otherwise this value is null</param>
        /// <returns>True if the channel was found, false otherwise</returns>
        public Boolean TryGetRateEntry( ChannelKey key, out RateEntry entry )
        {
            if( key == null ) {
                throw new ArgumentNullException( "key" );
            }

            // The lookup compares by channel key the same way the sort comparer does.
            return TryGetValue(
                rateEntry => ResourceKeyComparer<ChannelKey>.Default.Compare( rateEntry.Channel, key ),
                out entry );
        }
    }
}
