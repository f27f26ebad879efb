/*
 * Event data holding a single timestamp that is fixed at construction and cannot change.
 */
using System;

namespace DordaVio.Toolset.Ethernet
{
    internal sealed class ReceivedWatchDataEventArgs : EventArgs
    {
        public readonly DateTime Time;

        internal ReceivedWatchDataEventArgs(DateTime time)
        {
            Time = time;
        }
    }
}
