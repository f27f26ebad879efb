/*
 * Hands the discovery responses to event handlers as a read-only collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Qualefen.Chp.Communication.Discovery
{
    /// <summary>
    /// Arguments for <see cref="EthernetDeviceDiscovery.Discovery"/> events.
    /// </summary>
    public class DiscoveryEventArgs : EventArgs
    {
        #region Constructors

        internal DiscoveryEventArgs(IList<EthernetDiscoveryDetails> responses)
        {
            if (responses == null) { throw new ArgumentNullException("responses"); }

            // ReadOnlyCollection wraps the given list without copying it, so later changes to that
            // list show through Responses.
            Responses = new ReadOnlyCollection<EthernetDiscoveryDetails>(responses);
        }

        #endregion // Constructors

        #region Properties

        public IEnumerable<EthernetDiscoveryDetails> Responses { get; private set; }

        #endregion // Properties
    }
}
