/*
 * Wraps the sync entries produced by ReadSyncDataJob; the sequence is stored unchanged and is null
 * when reading or decoding failed.
 */
#region using
using System.Collections.Generic;
#endregion

namespace DordaVio.Toolset.Ethernet.Offload
{
    internal class ReadSyncDataJobResult
    {
        public ReadSyncDataJobResult(IEnumerable<SyncData> syncData)
        {
            SyncData = syncData;
        }

        public IEnumerable<SyncData> SyncData { get; private set; }
    }
}
