using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Xceed.Wpf.AvalonDock.Layout;

using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.Shell.Watch.ViewModel;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Describes a watch page.
    /// </summary>
    [Serializable]
    public class WatchPageConfig
    {
        /// <summary>
        /// Holds the collection of watch lists on this page.
        /// </summary>
        private Collection<WatchControlConfig> m_watchControls = new Collection<WatchControlConfig>();
        
        /// <summary>
        /// Initializes a new instance of the <see cref="WatchPageConfig"/> class.
        /// </summary>
        /// <param name="page">The watch page view model to save configuration for.</param>
        /// 
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="page"/> is a null reference.
        /// </exception>
        internal WatchPageConfig(IWatchPageViewModel page)
        {
            // Checked first so no partial page config is built from a null page.
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            Name = page.Name;

            foreach (IWatchControlViewModel watchControlViewModel in page.WatchControls)
            {
                // Each control produces its own config subtype; the types must match the ones
                // listed on WatchControls or saving fails.
                m_watchControls.Add(watchControlViewModel.CreateConfig());
            }

            // The docking layout is stored as given; it is the page's ConfigurationLayout, not a
            // copy made here.
            LayoutRoot = page.ConfigurationLayout;
        }

        /// <summary>
        /// Parameterless constructor for the XmlSerializer.
        /// </summary>
        public WatchPageConfig()
        {

        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// 
        /// <value>The name of the watch page.</value>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets the watch controls.
        /// </summary>
        [XmlArrayItem(typeof(ChartRecorderConfig)), 
        XmlArrayItem(typeof(ChannelListConfig)),
        XmlArrayItem(typeof(MapControlConfig)),
        XmlArrayItem(typeof(TabularOutingReportConfig))]
        public Collection<WatchControlConfig> WatchControls
        {
            // Only the subtypes listed above can be written or read; a new control config type
            // must be added to that list.
            get { return m_watchControls; }
        }

        /// <summary>
        /// Gets or sets the layout root.
        /// </summary>
        /// 
        /// <value>The layout root.</value>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public LayoutRoot LayoutRoot { get; set; }

        /// <summary>
        /// Creates the page view model.
        /// </summary>
        /// <param name="watchSectionViewModel">The watch section view model.</param>
        /// <param name="context">The view model context.</param>
        internal IWatchPageViewModel CreatePageViewModel(WatchSectionViewModel watchSectionViewModel, 
            WatchSectionContext context)
        {
            // The page view model reads this config, including its layout and controls.
            return new WatchPageViewModel(watchSectionViewModel, context, this);
        }
        
        /// <summary>
        /// Creates the control view models.
        /// </summary>
        /// 
        /// <param name="context">The context.</param>
        /// <param name="pageViewModel">The page view model.</param>
        internal ObservableCollection<IWatchControlViewModel> CreateControlViewModels(WatchSectionContext context, 
            IWatchPageViewModel pageViewModel)
        {
            // Controls are created in saved order, each bound to the given page view model.
            ObservableCollection<IWatchControlViewModel> controls = new ObservableCollection<IWatchControlViewModel>();
            
            foreach (WatchControlConfig watchControlConfig in m_watchControls)
            {
                controls.Add(watchControlConfig.CreateViewModel(context, pageViewModel));
            }

            return controls;
        }
    }
}
