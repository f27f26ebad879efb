namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// A value in a setup comparison that has a comparison state.
    /// </summary>
    public interface IHasSetupComparisonState
    {
        /// <summary>
        /// Gets the comparison state of the value.
        /// </summary>
        SetupComparisonState State { get; }
    }

    /// <summary>
    /// Defines a set of possible states that values in a setup comparison can be in.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(SetupComparisonResources))]
    public enum SetupComparisonState
    {
        /// <summary>
        /// NoDifferences is pinned to zero, so a default value of this enum reads as no
        /// differences.
        /// </summary>
        NoDifferences = 0,
        Differences,
        OnlyExistsInSource,
        OnlyExistsInTarget
    }
}
