namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    using System;
    using System.Globalization;
    using System.Linq;
    using DordaVio.Toolset.Ethernet;
    using DordaVio.Toolset.PropertyDatabases;
    using DordaVio.Toolset.Shell.Watch.Config;
    using DordaVio.Toolset.Shell.Watch.Service;
    using DordaVio.Toolset.Telemetry.Service;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// The live data page: the watch pages (each with its docked channel lists, maps, reports and chart recorders)
    /// of the active device, loaded from and saved to the watch configuration of the settings store. Only the
    /// selected page subscribes its channels.
    /// </summary>
    internal sealed class WatchSectionViewModel : DisposableNotifyPropertyChangedBase
    {
        private readonly WatchSectionContext m_context;
        private IWatchPageViewModel m_selectedPage;

        public WatchSectionViewModel(ICommsManager commsManager, ChannelDatabase channelDatabase, TelemetryService telemetryService, EthernetService ethernetService,
            DiagnosticOptions diagnosticOptions)
        {
            if (telemetryService == null)
            {
                throw new ArgumentNullException(nameof(telemetryService));
            }

            if (ethernetService == null)
            {
                throw new ArgumentNullException(nameof(ethernetService));
            }

            m_context = new WatchSectionContext(commsManager, channelDatabase, diagnosticOptions) { ViewModel = this };
            Pages = new WatchPageCollection();

            AddPageCommand = new ParameterlessCommand(AddPage);
            RemovePageCommand = new ParameterCommand<IWatchPageViewModel>(RemovePage);
        }

        /// <summary>
        /// Gets the watch pages.
        /// </summary>
        public WatchPageCollection Pages { get; private set; }

        /// <summary>
        /// Gets or sets the page shown; it alone subscribes its channels.
        /// </summary>
        public IWatchPageViewModel SelectedPage
        {
            get { return m_selectedPage; }
            set
            {
                if (m_selectedPage != value)
                {
                    if (m_selectedPage != null)
                    {
                        m_selectedPage.IsVisible = false;
                    }

                    m_selectedPage = value;
                    if (m_selectedPage != null)
                    {
                        m_selectedPage.IsVisible = true;
                    }

                    OnPropertyChanged(nameof(SelectedPage));
                }
            }
        }

        public ParameterlessCommand AddPageCommand { get; }

        public ParameterCommand<IWatchPageViewModel> RemovePageCommand { get; }

        /// <summary>
        /// Loads the pages of the saved configuration (one new page when there is none) and selects the page that was
        /// selected.
        /// </summary>
        public void Initialize()
        {
            WatchConfiguration configuration = m_context.LoadConfiguration();
            Pages = configuration?.GetWatchPageViewModels(m_context) ?? new WatchPageCollection();
            if (!Pages.Any())
            {
                Pages.Add(CreatePage());
            }

            int selectedIndex = configuration?.SelectedPageIndex ?? 0;
            OnPropertyChanged(nameof(Pages));
            SelectedPage = Pages[selectedIndex >= 0 && selectedIndex < Pages.Count ? selectedIndex : 0];
        }

        /// <summary>
        /// Saves the pages, their controls and the track map.
        /// </summary>
        public void Save()
        {
            m_context.SaveConfiguration();
        }

        /// <summary>
        /// Saves the docking layout of the page shown (and with it the configuration).
        /// </summary>
        public void SaveSelectedPageLayout()
        {
            m_selectedPage?.UpdateAndSaveLayout();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SelectedPage = null;
                foreach (IWatchPageViewModel page in Pages.ToList())
                {
                    page.Dispose();
                }

                Pages.Clear();
            }
        }

        private IWatchPageViewModel CreatePage()
        {
            return new WatchPageViewModel(this, m_context)
            {
                Name = string.Format(CultureInfo.CurrentCulture, WatchResources.DefaultPageNameFormat, Pages.Count + 1),
            };
        }

        private void AddPage()
        {
            IWatchPageViewModel page = CreatePage();
            Pages.Add(page);
            SelectedPage = page;
            Save();
        }

        private void RemovePage(IWatchPageViewModel page)
        {
            if (page == null || !Pages.Contains(page))
            {
                return;
            }

            int index = Pages.IndexOf(page);
            if (page == m_selectedPage)
            {
                SelectedPage = null;
            }

            Pages.Remove(page);
            page.Dispose();
            if (!Pages.Any())
            {
                Pages.Add(CreatePage());
            }

            SelectedPage = Pages[Math.Min(index, Pages.Count - 1)];
            Save();
        }
    }
}
