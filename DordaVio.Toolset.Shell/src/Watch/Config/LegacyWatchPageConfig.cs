using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Xml.Serialization;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Describes a watch page.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "WatchPage",
        Namespace = LegacyWatchConfiguration.Namespace)]
    public class LegacyWatchPageConfig
    {
        /// <summary>
        /// Holds the collection of watch lists on this page.
        /// </summary>
        private Collection<LegacyWatchListConfig> m_watchLists = new Collection<LegacyWatchListConfig>();

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// 
        /// <value>The name of the watch page.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets the watch lists.
        /// </summary>
        [XmlArrayItem("WatchList")]
        public Collection<LegacyWatchListConfig> WatchLists
        {
            // Read-only collection that the XmlSerializer fills in place; the upgrade iterates it
            // directly, so it must never be null.
            get { return m_watchLists; }
        }
    }
}
