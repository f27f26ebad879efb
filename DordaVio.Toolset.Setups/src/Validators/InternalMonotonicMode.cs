/*
 * Lists six monotonic modes, in plain and strict forms, visible only within this assembly.
 */
using System;

namespace DordaVio.Toolset.Setups.Validators
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal enum InternalMonotonicMode
    {
        Increasing,
        Decreasing,
        Monotonic,
        StrictlyIncreasing,
        StrictlyDecreasing,
        StrictlyMonotonic
    }
}
