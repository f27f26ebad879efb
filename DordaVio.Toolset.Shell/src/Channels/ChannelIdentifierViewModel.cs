using System;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Channels
{
    /// <summary>
    /// A channel of the channel database in the channel list: shown by its name, or by its full identifier
    /// (name and quantity or unit) while another channel shares its name.
    /// </summary>
    public class ChannelIdentifierViewModel : NotifyPropertyChangedBase
    {
        private bool m_showExplicitLabel;

        public ChannelIdentifierViewModel(ChannelIdentifier channelIdentifier)
        {
            ChannelIdentifier = channelIdentifier ?? throw new ArgumentNullException(nameof(channelIdentifier));
        }

        public ChannelIdentifier ChannelIdentifier { get; }

        /// <summary>
        /// Gets or sets whether the full identifier is shown.
        /// </summary>
        public bool ShowExplicitLabel
        {
            get { return m_showExplicitLabel; }
            set
            {
                if (m_showExplicitLabel != value)
                {
                    m_showExplicitLabel = value;
                    OnPropertyChanged(nameof(ShowExplicitLabel));
                    OnPropertyChanged(nameof(Label));
                }
            }
        }

        /// <summary>
        /// Gets the text the list shows for the channel.
        /// </summary>
        public string Label => m_showExplicitLabel ? ChannelIdentifier.ToString() : ChannelIdentifier.Name;

        public override string ToString()
        {
            return Label;
        }
    }
}
