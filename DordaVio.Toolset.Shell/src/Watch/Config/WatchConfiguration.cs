using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Xml.Serialization;

using DordaVio.Toolset.Shell.Watch.ViewModel;
using DordaVio.Toolset.Shell.Watch.Service;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Holds the collection of watch pages that are to be visible in the toolset.
    /// </summary>
    [Serializable]
    [XmlRoot(Namespace = WatchConfiguration.Namespace)]
    public class WatchConfiguration
    {
        /// <summary>
        /// The view model we are outputting config for.
        /// </summary>
        [NonSerialized]
        private WatchSectionViewModel m_watchSectionViewModel;

        /// <summary>
        /// The namespace for serialization/deserialization.
        /// </summary>
        internal const string Namespace = "http://schemas.dordavio.co.uk/toolset/watching/v4";
        
        /// <summary>
        /// Configuration for the watch pages in the watch section.
        /// </summary>
        [NonSerialized]
        private Collection<WatchPageConfig> m_watchPages = new Collection<WatchPageConfig>();

        /// <summary>
        /// Initializes a new instance of the <see cref="WatchConfiguration"/> class.
        /// </summary>
        /// <param name="watchSectionViewModel">The watch section view model to save configuration for.</param>
        /// <param name="trackMapData">The way the track map was created.</param>
        /// 
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="watchSectionViewModel"/> is a null reference.
        /// </exception>
        internal WatchConfiguration(WatchSectionViewModel watchSectionViewModel, TrackMapData trackMapData)
        {
            // Must be checked before any use of the view model so nothing is partly built on null
            // input.
            if (watchSectionViewModel == null)
            {
                throw new ArgumentNullException("watchSectionViewModel");
            }

            m_watchSectionViewModel = watchSectionViewModel;

            WatchPageCollection pages = watchSectionViewModel.Pages;

            // Each page builds its own config, which in turn asks every control for its config.
            foreach (IWatchPageViewModel page in pages)
            {
                m_watchPages.Add(new WatchPageConfig(page));
            }                            

            // With no selected page the index keeps its default of 0, the same as selecting the
            // first page.
            if (watchSectionViewModel.SelectedPage != null)
            {
                // IndexOf gives -1 if the selected page is not in the collection, and that -1 is
                // saved.
                SelectedPageIndex = pages.IndexOf(watchSectionViewModel.SelectedPage);
            }

            // The map is saved once per configuration; a null track map data throws here, after
            // the pages have been built.
            MapConfiguration = new MapConfiguration(trackMapData);
        }

        /// <summary>
        /// Parameterless constructor for the XmlSerializer.
        /// </summary>
        public WatchConfiguration()
        {
            
        }

        /// <summary>
        /// Gets or sets the selected page index.
        /// </summary>
        /// 
        /// <value>The selected page index.</value>
        [XmlAttribute]
        public int SelectedPageIndex { get; set; }

        /// <summary>
        /// Gets the watch page configurations.
        /// </summary>
        [XmlArrayItem]
        public Collection<WatchPageConfig> WatchPages
        {
            // No setter, so the XmlSerializer adds deserialized pages to this instance; it must
            // never be replaced with null.
            get { return m_watchPages; }
        }

        /// <summary>
        /// Gets or sets the mapping configuration.
        /// </summary>
        /// 
        /// <value>The mapping configuration.</value>
        public MapConfiguration MapConfiguration { get; set; }

        /// <summary>
        /// Sets the watch section view model instance for this configuration.
        /// </summary>
        /// <param name="watchSectionViewModel">The view model instance.</param>
        /// 
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="watchSectionViewModel"/> is a null reference.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the view model has already been set.
        /// </exception>
        internal void SetWatchSectionViewModel(WatchSectionViewModel watchSectionViewModel)
        {
            // The view model may be set only once, either by the saving constructor or after
            // deserialization.
            if (m_watchSectionViewModel != null)
            {
                throw new InvalidOperationException("The view model has already been set");
            }

            if (watchSectionViewModel == null)
            {
                throw new ArgumentNullException("watchSectionViewModel");
            }

            m_watchSectionViewModel = watchSectionViewModel;
        }

        /// <summary>
        /// Generates the watch page view models.
        /// </summary>
        /// <param name="context">The view model context.</param>
        internal WatchPageCollection GetWatchPageViewModels(WatchSectionContext context)
        {
            // Page view models are built with the stored section view model, so this must follow
            // either the saving constructor or SetWatchSectionViewModel; otherwise each page gets
            // null.
            WatchPageCollection watchPageCollection = new WatchPageCollection();

            foreach (WatchPageConfig watchPageConfig in WatchPages)
            {
                watchPageCollection.Add(watchPageConfig.CreatePageViewModel(m_watchSectionViewModel, context));
            }

            return watchPageCollection;
        }
    }
}
