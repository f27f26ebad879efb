namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Linq;
    using DordaVio.Toolset.Ethernet;
    using DordaVio.Toolset.PropertyDatabases;
    using DordaVio.Toolset.Shell.Watch.Config;
    using DordaVio.Toolset.Shell.Watch.Interfaces;
    using DordaVio.Toolset.Shell.Watch.Service;
    using DordaVio.Toolset.Telemetry.Service;
    using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// The live data page: the watch pages (each with its docked channel lists, maps, reports and chart recorders)
    /// of the active device, loaded from and saved to the watch configuration of the settings store. Only the
    /// selected page subscribes its channels. Its sources view lists the telemetry sources of the telemetry service
    /// (a view model for each decode engine, and the server's clients).
    /// </summary>
    internal sealed class WatchSectionViewModel : DisposableNotifyPropertyChangedBase
    {
        private readonly WatchSectionContext m_context;
        private readonly TelemetryService m_telemetryService;
        private readonly EthernetService m_ethernetService;
        private IWatchPageViewModel m_selectedPage;
        private LiveDataView m_view;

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

            m_telemetryService = telemetryService;
            m_ethernetService = ethernetService;
            TelemetrySources = new ObservableCollection<ITelemetryViewModel> { new ToolsetClientsViewModel(telemetryService) };
            AddSources(telemetryService.DecodeEngines);
            telemetryService.DecodeEngines.CollectionChanged += DecodeEngines_CollectionChanged;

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

        /// <summary>
        /// Gets or sets what the page shows: the live data or the telemetry sources.
        /// </summary>
        public LiveDataView View
        {
            get { return m_view; }
            set { Set(new System.ComponentModel.PropertyChangedEventArgs(nameof(View)), ref m_view, value); }
        }

        /// <summary>
        /// Gets the telemetry sources: the server's clients, then a view model for each decode engine.
        /// </summary>
        public ObservableCollection<ITelemetryViewModel> TelemetrySources { get; }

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

                m_telemetryService.DecodeEngines.CollectionChanged -= DecodeEngines_CollectionChanged;
                foreach (ITelemetryViewModel source in TelemetrySources)
                {
                    source.Dispose();
                }

                TelemetrySources.Clear();
            }
        }

        private void DecodeEngines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A renamed engine comes as a replacement of itself: its view model follows the name already.
            if (e.Action == NotifyCollectionChangedAction.Replace && e.OldItems.Cast<object>().SequenceEqual(e.NewItems.Cast<object>()))
            {
                return;
            }

            var removed = e.Action == NotifyCollectionChangedAction.Reset
                ? TelemetrySources.OfType<ITelemetrySourceViewModel>().ToList()
                : TelemetrySources.OfType<ITelemetrySourceViewModel>().Where(source => e.OldItems?.Contains(source.DecodeEngine) == true).ToList();
            foreach (ITelemetrySourceViewModel source in removed)
            {
                TelemetrySources.Remove(source);
                source.Dispose();
            }

            AddSources(e.Action == NotifyCollectionChangedAction.Reset ? m_telemetryService.DecodeEngines : e.NewItems?.Cast<DecodeEngine>());
        }

        private void AddSources(System.Collections.Generic.IEnumerable<DecodeEngine> engines)
        {
            foreach (DecodeEngine engine in engines ?? Enumerable.Empty<DecodeEngine>())
            {
                ITelemetryViewModel source = CreateSource(engine);
                if (source != null)
                {
                    TelemetrySources.Add(source);
                }
            }
        }

        /// <summary>
        /// The view model of a decode engine (derived engines before their bases), as the sources view shows them.
        /// </summary>
        private ITelemetryViewModel CreateSource(DecodeEngine engine)
        {
            switch (engine)
            {
                case RemoteRadioDecodeEngine remote:
                    return new RemoteRadioViewModel(remote, m_ethernetService);
                case GsmSerialRadioDecodeEngine gsm:
                    return new GsmRadioViewModel(gsm, m_ethernetService);
                case ConnectedPCDecodeEngine connectedPC:
                    return new ConnectedPCRadioViewModel(connectedPC, m_ethernetService);
                case DummyDecodeEngine dummy:
                    return new DummyRadioViewModel(dummy, m_ethernetService);
                case RadioDecodeEngine radio:
                    return new RadioViewModel(radio, m_ethernetService);
                case ToolsetServerDecodeEngine server:
                    return new ToolsetServerViewModel(server);
                default:
                    return null;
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
