namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    /// <summary>
    /// The result of a merge operation.
    /// </summary>
    public enum MergeResult
    {
        /// <summary>
        /// PartiallySucceeded means some, but not all, of the merge was applied.
        /// </summary>
        Succeeded,
        PartiallySucceeded,
        Failed
    }
}
