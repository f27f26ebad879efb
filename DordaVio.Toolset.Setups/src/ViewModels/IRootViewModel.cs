namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Interface that provides methods use of which can dynamically load view models.
    /// </summary>
    public interface IRootViewModel
    {
        /// <summary>
        /// View model that restores a state saved earlier in navigation history.
        /// </summary>
        object GetViewModelForState(object state);
        /// <summary>
        /// View model for a sub element, plus the label for its history entry.
        /// </summary>
        void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label);
    }
}
