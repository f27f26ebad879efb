/*
 * Builds the view model behind the setup editor for one setup. It creates a navigation service and
 * its view model, then the error, resource and version-control trackers and a changelog item, and
 * passes those four items to a side menu. The view adds NavigateToElementBinding and the
 * navigation view model's command bindings to its own CommandBindings, so routed navigation
 * commands raised inside it reach this class. Initialize must be called after construction to
 * start the resource tracker, and Dispose releases the child view models and the navigation
 * service.
 */
using System.Windows.Input;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    public class SetupEditorViewModel : DisposableNotifyPropertyChangedBase
    {
        /// <summary>
        /// One static routed command is shared by every instance; each instance handles it only
        /// through the CommandBinding it creates for itself.
        /// </summary>
        public static readonly RoutedUICommand NavigateToElement = new RoutedUICommand();

        private readonly Toolset.Setups.Setup m_setup;
        private readonly SideMenuViewModel m_sideMenuViewModel;
        private ErrorTrackerViewModel m_errorsTrackerViewModel;
        private ResourceTrackerViewModel m_resourceTrackerViewModel;
        private VersionControlViewModel m_versionControlViewModel;
        private ChangelogHistoryMenuItem m_changelogHistoryItem;
        private NavigationService m_navigationService;
        private NavigationServiceViewModel m_navigationServiceViewModel;

        public SetupEditorViewModel(Toolset.Setups.Setup setup, ISetupVersion setupVersion, ISetupVersionControl versionControl, IStyledMessageBoxHelper messageBoxHelper, ICurrentApplicationWrapper applicationWrapper, IChangelogDialogDisplayer changelogDialogDisplayer, bool isReadOnly)
        {
            m_setup = setup;

            // The navigation service is built first because the navigation view model, the error
            // tracker and OnNavigateToElement all use it.
            m_navigationService = new NavigationService(m_setup, MetadataContext.Current.GetAssemblyAttributes);
            m_navigationServiceViewModel = new NavigationServiceViewModel(m_navigationService, m_setup);

            NavigateToElementBinding = new CommandBinding(NavigateToElement, OnNavigateToElement);

            m_errorsTrackerViewModel = new ErrorTrackerViewModel(m_setup, m_navigationService);
            m_resourceTrackerViewModel = new ResourceTrackerViewModel(m_setup);
            m_versionControlViewModel = new VersionControlViewModel(m_setup.Name, m_setup.ProtectionCodeMatchesLicense, m_setup.IsLocked, m_setup, setupVersion, versionControl, messageBoxHelper, applicationWrapper, changelogDialogDisplayer, isReadOnly);

            m_changelogHistoryItem = new ChangelogHistoryMenuItem();
            // The changelog item reads the version-control view model's changelog, so version
            // control must already be constructed here.
            m_changelogHistoryItem.SetChangelog(m_versionControlViewModel.Changelog);

            var items = new ISideMenuItemViewModel[]
            {
                m_errorsTrackerViewModel,
                m_resourceTrackerViewModel,
                m_versionControlViewModel,
                m_changelogHistoryItem,
            };

            m_sideMenuViewModel = new SideMenuViewModel(items);
        }

        /// <summary>
        /// Each child is disposed once and its field set to null, so a second Dispose call skips
        /// it. The navigation service is released last, after the view models that were built on
        /// it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_errorsTrackerViewModel != null)
                {
                    m_errorsTrackerViewModel.Dispose();
                    m_errorsTrackerViewModel = null;
                }

                if (m_resourceTrackerViewModel != null)
                {
                    m_resourceTrackerViewModel.Dispose();
                    m_resourceTrackerViewModel = null;
                }

                if (m_changelogHistoryItem != null)
                {
                    m_changelogHistoryItem.Dispose();
                    m_changelogHistoryItem = null;
                }

                if (m_versionControlViewModel != null)
                {
                    m_versionControlViewModel.Dispose();
                    m_versionControlViewModel = null;
                }

                if (m_navigationServiceViewModel != null)
                {
                    m_navigationServiceViewModel.Dispose();
                    m_navigationServiceViewModel = null;
                }

                if (m_navigationService != null)
                {
                    m_navigationService.Dispose();
                    m_navigationService = null;
                }
            }
        }
        
        public void Initialize()
        {
            // Of the children, only the resource tracker is given a separate initialization step,
            // and it is not started by the constructor.
            m_resourceTrackerViewModel.Initialize();
        }

        public CommandBinding NavigateToElementBinding { get; private set; }

        /// <summary>
        /// The parameter is resolved in one of two ways: a ResourceKey is looked up through the
        /// setup, and anything else is cast straight to SetupElement. A null parameter, or a key
        /// that resolves to null, leaves element null, and no navigation happens. A parameter of
        /// any other type makes the cast throw.
        /// </summary>
        private void OnNavigateToElement(object sender, ExecutedRoutedEventArgs e)
        {
            var param = e.Parameter;
            var key = param as ResourceKey;
            var element = key != null ? m_setup.ResolveResource(key) : (SetupElement)param;
            if (element != null)
            {
                m_navigationService.NavigateTo(element);
            }
        }

        public NavigationServiceViewModel NavigationServiceViewModel
        {
            get { return m_navigationServiceViewModel; }
        }

        public ErrorTrackerViewModel ErrorTrackerViewModel
        {
            get { return m_errorsTrackerViewModel; }
        }

        public VersionControlViewModel VersionControlViewModel
        {
            get { return m_versionControlViewModel; }
        }

        public ISideMenuViewModel SideMenuViewModel
        {
            get { return m_sideMenuViewModel; }
        }
    }
}
