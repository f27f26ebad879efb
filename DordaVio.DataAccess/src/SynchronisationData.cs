/*
 * Pairs a secondary and a primary time, each marshalled as a 64-bit integer.
 */
using System.Runtime.InteropServices;

namespace DordaVio.DataAccess
{
    public struct SynchronisationData
    {
        [MarshalAs(UnmanagedType.I8)]
        public long SecondaryTime;

        [MarshalAs(UnmanagedType.I8)]
        public long PrimaryTime;
    }
}
