/*
 * Shows the advanced copy dialog for a model and returns a bool result.
 */
using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    public interface IChangelogDialogDisplayer
    {
        bool ShowAdvancedCopy(IAdvanceCopyChangelogViewModel viewModel);
    }
}
