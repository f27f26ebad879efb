using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Windows.Controls;

using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.Shell.Watch.ViewModel;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Describes a watch list configuration.
    /// </summary>
    [Serializable]
    public class ChannelListConfig : WatchControlConfig
    {
        /// <summary>
        /// Holds the collection of channels.
        /// </summary>
        private Collection<ChannelConfig> m_channels = new Collection<ChannelConfig>();

        /// <summary>
        /// The base constructor already throws on null, so the check below is never the one that
        /// fires.
        /// </summary>
        internal ChannelListConfig(ChannelListViewModel viewModel)
            : base(viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }
            
            // Only channel names are saved, in display order; other per-channel state is rebuilt
            // when loaded.
            foreach (WatchChannel channel in viewModel.WatchChannels)
            {
                m_channels.Add(new ChannelConfig(channel.ChannelName));
            }

            // Display mode and both orientations are stored as enum names in XML attributes.
            DisplayMode = viewModel.DisplayMode;
            Orientation = viewModel.Orientation;
            BitFieldOrientation = viewModel.BitFieldOrientation;
        }

        /// <summary>
        /// Parameterless constructor for the XmlSerializer.
        /// </summary>
        public ChannelListConfig()
        {
        }

        /// <summary>
        /// Gets the channels.
        /// </summary>
        [XmlArrayItem]
        public Collection<ChannelConfig> Channels
        {
            // No setter, so the XmlSerializer adds deserialized channels to this collection, which
            // must exist from construction.
            get { return m_channels; }
        }

        /// <summary>
        /// Gets or sets the display mode.
        /// </summary>
        /// 
        /// <value>The display mode.</value>
        [XmlAttribute]
        public WatchChannelDisplayMode DisplayMode { get; set; }

        /// <summary>
        /// Gets or sets the orientation.
        /// </summary>
        /// 
        /// <value>The orientation.</value>
        [XmlAttribute]
        public Orientation Orientation { get; set; }

        /// <summary>
        /// Gets or sets the orientation of the bitfield to decode and display.
        /// </summary>
        /// 
        /// <value>The bit field orientation.</value>
        [XmlAttribute]
        public Orientation BitFieldOrientation { get; set; }

        #region Overrides of WatchControlConfig

        /// <summary>
        /// Creates a view model.
        /// </summary>
        /// 
        /// <param name="context">The context.</param>
        /// <param name="page">The page.</param>
        internal override IWatchControlViewModel CreateViewModel(WatchSectionContext context, IWatchPageViewModel page)
        {
            // The new view model reads its channels and display settings from this config.
            return new ChannelListViewModel(context, page, this);
        }

        #endregion
    }
}
