namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Displays the manage setup versions pop up
    /// </summary>
    public interface IManageSetupVersionsDisplayer
    {
        /// <summary>
        /// Show the manage setup versions pop up.
        /// </summary>
        /// <param name="viewModel">The view model in the pop up.</param>
        void ShowManageSetupVersions(IManageSetupVersionsViewModel viewModel);
    }
}
