using DordaVio.Toolset.Setups.Comparison;
using System;
using System.Windows.Media;

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// A service that provides navigation within section/tab regions.
    /// Root items are bound to the section in the ViewModels/Design/&lt;root item&gt;.xaml/cs files.
    /// </summary>
    public interface INavigationService : ISetupNavigator
    {
        /// <summary>
        /// Setup element currently shown; CurrentElementChanged signals changes.
        /// </summary>
        SetupElement CurrentElement { get; }

        event EventHandler CurrentElementChanged;

        /// <summary>
        /// Root view model of the section currently shown.
        /// </summary>
        IRootViewModel CurrentRootViewModel { get; }

        /// <summary>
        /// View model currently shown, which may be a sub view model.
        /// </summary>
        object CurrentViewModel { get; }

        event EventHandler CurrentViewModelChanged;

        /// <summary>
        /// App bar icon for a setup node type.
        /// </summary>
        DrawingBrush GetAppBarIconBrush(Type setupNodeType);

        /// <summary>
        /// Navigate to the given setupElement.
        /// </summary>
        void NavigateTo(SetupElement setupElement, Type rootViewModelType);

        /// <summary>
        /// Navigate to the given URI.
        /// </summary>
        /// <param name="uri">The URI of the setup element</param>
        void NavigateTo(string uri);
        
        /// <summary>
        /// Navigate to the given setupElement and provide an additional ViewModel to be displayed.
        /// </summary>
        void NavigateToAndShowViewModel(SetupElement setupElement, Type rootViewModelType, object subViewModel, object state, string labelForHistoryEntry);

        /// <summary>
        /// Navigate to the given setupElement and provide an additional ViewModel to be displayed.
        /// </summary>
        void NavigateToAndShowViewModel(SetupElement setupElement, object subViewModel, object state, string labelForHistoryEntry);
    }
}
