/*
 * Directions a sequence may move in, either way or one way, each non-strict or strict.
 */
namespace DordaVio.Toolset.Setups.Validators
{
    public enum MonotonicMode
    {
        Increasing,
        Decreasing,
        Monotonic,
        StrictlyIncreasing,
        StrictlyDecreasing,
        StrictlyMonotonic
    }
}
