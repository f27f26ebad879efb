using DordaVio.Toolset.Shell.Setup.Comparison.Views;
using DordaVio.Toolset.Shell.Setup.Tags;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// A service that can be used to display a dialog window to view a merge report.
    /// </summary>
    public interface ISetupComparisonDialogDisplayer
    {
        /// <summary>
        /// Displays a modal dialog that, given the specified <see cref="MergeReportViewModel"/>, will provide
        /// a visual representation of the merge report and return a boolean indicating if the user would like
        /// to continue with the merge or not.
        /// </summary>
        /// <param name="viewModel">The view model containing the merge report data.</param>
        /// <returns>A boolean indicating whether the user would like to continue with the merge.</returns>
        bool? ShowMergeReportWindow(MergeReportViewModel viewModel);

        /// <summary>
        /// Displays a modal dialog that, given the specified <see cref="CreateMergeFileViewModel"/>,
        /// will provide a GUI to enable users to select certain elements of a setup to create a merge file.
        /// </summary>
        /// <param name="viewModel">The view model containing the setup comparison data.</param>
        /// <returns>A boolean indicating whether the user would like to continue with the merge.</returns>
        bool? ShowCreateMergeFileWindow(CreateMergeFileViewModel viewModel);

        /// <summary>
        /// Displays a modal dialog that, given the specified <see cref="ApplyMergeFileViewModel"/>, will provide
        /// a visual representation of the merge file and return a boolean indicating if the user would like
        /// to continue with the merge or not.
        /// </summary>
        /// <param name="viewModel">The view model containing the apply merge file data.</param>
        /// <returns>A boolean indicating whether the user would like to continue with the merge.</returns>
        bool? ShowApplyMergeFileWindow(ApplyMergeFileViewModel viewModel);

        /// <summary>
        /// Displays a modal dialog that, given the specified <see cref="ICreateSetupVersionViewModel"/>, will provide
        /// a GUI to create the merged setup version.
        /// </summary>
        /// <param name="viewModel">The view model containing the setup version data.</param>
        /// <returns>Whether the dialog was shown.</returns>
        bool? ShowCreateMergedSetupVersionDialog(ICreateSetupVersionViewModel viewModel);

        /// <summary>
        /// Show an informationl message.
        /// </summary>
        /// <param name="information">The body of the message.</param>
        /// <param name="caption">The caption of the message.</param>
        void ShowInformation(string information, string caption);

        /// <summary>
        /// Display a warning message.
        /// </summary>
        /// <param name="warning">The body of the message.</param>
        /// <param name="caption">The caption of the message.</param>
        void ShowWarning(string warning, string caption);

        /// <summary>
        /// Display an error message.
        /// </summary>
        /// <param name="error">The body of the message.</param>
        /// <param name="caption">The caption of the message.</param>
        void ShowError(string error, string caption);
    }
}
