/*
 * Result pairing the outing summaries read from a device with its synchronization data; both
 * sequences are stored as given, without null checks.
 */
#region using
using System.Collections.Generic;
using DordaVio.Toolset.Offload;
#endregion

namespace DordaVio.Toolset.Ethernet.Offload
{
    internal class ReadOutingsListJobResult
    {
        public ReadOutingsListJobResult(IEnumerable<OutingSummary> outings, IEnumerable<SyncData> syncData)
        {
            Outings = outings;
            SyncData = syncData;
        }

        public IEnumerable<OutingSummary> Outings { get; private set; }
        public IEnumerable<SyncData> SyncData { get; private set; }
    }
}
