using System;

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Allows navigation to other parts of the setup.
    /// </summary>
    public interface ISetupNavigator
    {
        /// <summary>
        /// Navigate to the specified area
        /// </summary>
        void NavigateTo(SetupElement setupElement);
        
        /// <summary>
        /// Show an additional VM within the current area.  
        /// </summary>
        void ShowViewModel(object subViewModel, object state, String labelForHistoryEntry);
    }
}
