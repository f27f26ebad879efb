using System;
using System.Collections.Generic;
using DordaVio.Toolset.DataSets;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A source of live channel values that clients subscribe to by channel name.
    /// </summary>
    public interface IWatchService : IMarshalByRefObject
    {
        /// <summary>
        /// Subscribes clients; each receives the values of the channel it names.
        /// </summary>
        void Subscribe(IEnumerable<IWatchClient> clients);

        /// <summary>
        /// Unsubscribes clients.
        /// </summary>
        void Unsubscribe(IEnumerable<IWatchClient> clients);

        /// <summary>
        /// Gets the channels that can be watched, keyed by name.
        /// </summary>
        IDictionary<string, IChannelInformation> AvailableChannels { get; }

        /// <summary>
        /// Gets the name of the channel that plays a common role, or null when there is none.
        /// </summary>
        string GetCommonChannelName(CommonChannel commonChannel);

        /// <summary>
        /// Opens a change scope: subscription changes made inside it take effect together when the
        /// last open scope is disposed.
        /// </summary>
        /// <summary>
        /// Gets the bit fields of the channels that carry them (the complex channels), keyed on channel name.
        /// </summary>
        IDictionary<string, BitField[]> BitFields { get; }

        IDisposable GetChangeScope();
    }
}
