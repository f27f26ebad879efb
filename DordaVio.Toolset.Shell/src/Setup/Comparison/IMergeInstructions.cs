using System.Collections.Generic;

namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    /// <summary>
    /// Represents a instructions on what nodes to merge.
    /// </summary>
    public interface IMergeInstructions
    {
        /// <summary>
        /// Gets path of children that are to be added.
        /// </summary>
        Dictionary<string, List<MergeItem>> NodesToAdd { get; }

        /// <summary>
        /// Gets path of children that are to be replaced.
        /// </summary>
        Dictionary<string, List<MergeItem>> NodesToReplace { get; }

        /// <summary>
        /// Gets path of children that are to be removed.
        /// </summary>
        Dictionary<string, List<MergeItem>> NodesToRemove { get; }

        /// <summary>
        /// Gets a list of paths that are locked and cannot be changed.
        /// </summary>
        List<string> LockedNodes { get; }

        /// <summary>
        /// Gets a value indicating whether the current mergeInstructions are from a merge file.
        /// Includes additional checking for merge file types only.
        /// </summary>
        bool IsMergeFile { get; }
    }
}
