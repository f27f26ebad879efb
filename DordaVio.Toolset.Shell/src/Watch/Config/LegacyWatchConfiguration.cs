/*
 * Maps the older v3 layout of pages, lists and entries onto the current WatchConfiguration.
 * Upgrade walks pages, then each page's lists, then each list's entries, building one
 * WatchPageConfig, ChannelListConfig and ChannelConfig for each and keeping their order. Only the
 * selected page index, page and list names, list type and channel names carry over; fonts, layout
 * and map configuration are left unset in the result.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Holds the collection of watch pages that are to be visible in the toolset.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "WatchConfiguration",
        Namespace = LegacyWatchConfiguration.Namespace)]
    public class LegacyWatchConfiguration
    {   
        /// <summary>
        /// The namespace for serialization/deserialization.
        /// </summary>
        internal const string Namespace = "http://schemas.dordavio.co.uk/toolset/watching/v3";

        /// <summary>
        /// Configuration for the watch pages in the watch section.
        /// </summary>
        private Collection<LegacyWatchPageConfig> m_watchPages = new Collection<LegacyWatchPageConfig>();

        /// <summary>
        /// Gets or sets the selected page index.
        /// </summary>
        /// 
        /// <value>The selected page index. Or null, if the selected page is not set.</value>
        public int? SelectedPageIndex { get; set; }

        /// <summary>
        /// Gets the watch page configurations.
        /// </summary>
        [XmlArrayItem("WatchPage")]
        public Collection<LegacyWatchPageConfig> WatchPages
        {
            // The property has no setter, so XmlSerializer adds the WatchPage items into this
            // existing collection.
            get { return m_watchPages; }
        }

        /// <summary>
        /// The result has no section view model, so GetWatchPageViewModels would pass null to each
        /// page unless SetWatchSectionViewModel is called first.
        /// </summary>
        internal WatchConfiguration Upgrade()
        {
            WatchConfiguration watchConfiguration = new WatchConfiguration();

            // With no stored index the new SelectedPageIndex keeps its int default of 0, which
            // selects the first page.
            if (SelectedPageIndex.HasValue)
            {
                watchConfiguration.SelectedPageIndex = SelectedPageIndex.Value;
            }
            
            foreach (LegacyWatchPageConfig legacyWatchPage in WatchPages)
            {
                WatchPageConfig watchPage = new WatchPageConfig
                {
                    Name = legacyWatchPage.Name
                };

                foreach (LegacyWatchListConfig legacyWatchList in legacyWatchPage.WatchLists)
                {
                    // Every legacy list becomes a vertical channel list, since
                    // LegacyWatchListConfig holds no orientation.
                    ChannelListConfig channelListConfig = new ChannelListConfig
                    {
                        Name = legacyWatchList.ListName,
                        Orientation = Orientation.Vertical
                    };

                    // Default maps to Bar display and Compact to Value display.
                    switch (legacyWatchList.ListType)
                    {
                        case LegacyWatchEntryListType.Default:
                            channelListConfig.DisplayMode = WatchChannelDisplayMode.Bar;
                            break;

                        case LegacyWatchEntryListType.Compact:
                            channelListConfig.DisplayMode = WatchChannelDisplayMode.Value;
                            break;

                        // Any other ListType stops the whole upgrade, so no partly converted
                        // configuration is returned.
                        default:
                            throw new UnexpectedEnumValueException("ListType",
                                (int)legacyWatchList.ListType,
                                typeof(LegacyWatchEntryListType));
                    }

                    // Channel names are copied as they are, including duplicates or nulls, with no
                    // check against known channels.
                    foreach (LegacyWatchEntryConfig legacyWatchEntry in legacyWatchList.WatchEntries)
                    {
                        ChannelConfig channelConfig = new ChannelConfig
                        {
                            Name = legacyWatchEntry.ChannelName
                        };

                        channelListConfig.Channels.Add(channelConfig);
                    }

                    watchPage.WatchControls.Add(channelListConfig);
                }

                watchConfiguration.WatchPages.Add(watchPage);
            }

            return watchConfiguration;
        }
    }
}
