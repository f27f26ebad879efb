/*
 * Carries the discovery responses to event handlers inside a ReadOnlyCollection, so handlers
 * cannot add or remove entries. The wrapper is not a copy, so later changes to the list passed in
 * still show through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DordaVio.Sockets;

namespace DordaVio.Toolset.Ethernet.Discovery
{
    internal class DiscoveryEventArgs : EventArgs
    {
        #region Constructors and destructors
        public DiscoveryEventArgs(IList<EthernetDiscoveryDetails> responses)
        {
            if (responses == null)
            {
                throw new ArgumentNullException("responses");
            }

            Responses = new ReadOnlyCollection<EthernetDiscoveryDetails>(responses);
        }
        #endregion

        public IEnumerable<EthernetDiscoveryDetails> Responses { get; private set; }
    }
}
