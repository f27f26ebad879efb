using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Xml.Serialization;
using DordaVio.Toolset.Shell.Watch.ViewModel;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Describes a watch list configuration.
    /// </summary>
    [Serializable]
    public class LegacyWatchListConfig
    {
        /// <summary>
        /// Holds the collection of watch entry configurations.
        /// </summary>
        private Collection<LegacyWatchEntryConfig> m_watchEntries = new Collection<LegacyWatchEntryConfig>();

        /// <summary>
        /// Gets the watch entries.
        /// </summary>
        [XmlArrayItem("WatchEntry")]
        public Collection<LegacyWatchEntryConfig> WatchEntries
        {
            // Read-only collection, filled in place by the XmlSerializer; keep it non-null so the
            // upgrade loop never sees null.
            get { return m_watchEntries; }
        }
        
        /// <summary>
        /// Gets or sets the type of list to generate.
        /// </summary>
        /// 
        /// <value>The type of list to generate.</value>
        public LegacyWatchEntryListType ListType { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// 
        /// <value>The title to display for this list.</value>
        public string ListName { get; set; }
    }
}
