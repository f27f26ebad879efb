using System.Collections.ObjectModel;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A line of the report of a merge: what changed, how, and the changes below it.
    /// </summary>
    public class MergeReportItem
    {
        public MergeReportItem(string displayName, SetupComparisonState state)
        {
            DisplayName = displayName;
            State = state;
        }

        public string DisplayName { get; }

        public SetupComparisonState State { get; }

        public Collection<MergeReportItem> Children { get; } = new Collection<MergeReportItem>();
    }
}
