using System;
using System.Collections.ObjectModel;

using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.Shell.Watch.ViewModel;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Contains the information required to deserialize a <see cref="TabularOutingReportViewModel"/>.
    /// </summary>
    [Serializable]
    public class TabularOutingReportConfig : WatchControlConfig
    {
        /// <summary>
        /// Holds the collection of telltales that we should include.
        /// </summary>
        private Collection<string> m_telltales = new Collection<string>(); 

        /// <summary>
        /// The base constructor runs first and already rejects a null view model, so the check
        /// below is only reached with a non-null one.
        /// </summary>
        internal TabularOutingReportConfig(TabularOutingReportViewModel viewModel)
            : base(viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            // Telltale names are copied so later changes to the view model do not alter the saved
            // configuration.
            foreach (string telltale in viewModel.Telltales)
            {
                m_telltales.Add(telltale);
            }
        }

        /// <summary>
        /// Parameterless constructor for the XmlSerializer.
        /// </summary>
        public TabularOutingReportConfig()
        {

        }

        /// <summary>
        /// Gets the telltales that we should include in the watch.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem]
        public Collection<string> Telltales
        {
            // No setter: the XmlSerializer adds items into this collection, so it must exist from
            // construction.
            get { return m_telltales; }
        }

        #region Overrides of WatchControlConfig

        /// <summary>
        /// Builds the view model from this config; the telltales list is read there.
        /// </summary>
        internal override IWatchControlViewModel CreateViewModel(WatchSectionContext context, IWatchPageViewModel page)
        {
            return new TabularOutingReportViewModel(context, page, this);
        }

        #endregion
    }
}
