using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.Shell.Watch.ViewModel;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// The saved settings of a chart recorder: the time span it shows, whether its graphs are tiled, and each graph's
    /// channel and display settings.
    /// </summary>
    [Serializable]
    public class ChartRecorderConfig : WatchControlConfig
    {
        private Collection<ChartRecorderChannelConfig> m_channels = new Collection<ChartRecorderChannelConfig>();

        internal ChartRecorderConfig(ChartRecorderViewModel viewModel)
            : base(viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            DataTimeSpan = viewModel.DataTimeSpan.TotalSeconds;
            IsTilingEnabled = viewModel.IsTilingEnabled;
            foreach (GraphViewModel graph in viewModel.GraphViewModels)
            {
                m_channels.Add(new ChartRecorderChannelConfig(graph));
            }
        }

        public ChartRecorderConfig()
        {
        }

        /// <summary>
        /// Gets or sets the time span shown, in seconds.
        /// </summary>
        [XmlAttribute]
        public double DataTimeSpan { get; set; }

        [XmlAttribute]
        public bool IsTilingEnabled { get; set; }

        [XmlArrayItem]
        public Collection<ChartRecorderChannelConfig> Channels
        {
            get { return m_channels; }
        }

        internal override IWatchControlViewModel CreateViewModel(WatchSectionContext context, IWatchPageViewModel page)
        {
            return new ChartRecorderViewModel(context, page, this);
        }
    }

    /// <summary>
    /// The saved settings of one graph of a chart recorder.
    /// </summary>
    [Serializable]
    public class ChartRecorderChannelConfig
    {
        internal ChartRecorderChannelConfig(GraphViewModel graph)
        {
            Name = graph.ChannelName;
            OverrideDisplayProperties = graph.OverrideDisplaySettings;
            AutoScale = graph.AutoScale;
            Minimum = graph.SettingsMin;
            Maximum = graph.SettingsMax;
            Color = graph.SelectedColor.ToString();
        }

        public ChartRecorderChannelConfig()
        {
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public bool OverrideDisplayProperties { get; set; }

        [XmlAttribute]
        public bool AutoScale { get; set; }

        [XmlAttribute]
        public double Minimum { get; set; }

        [XmlAttribute]
        public double Maximum { get; set; }

        /// <summary>
        /// Gets or sets the colour of the graph, in the form ColorConverter reads (for example #FF0000FF).
        /// </summary>
        [XmlAttribute]
        public string Color { get; set; }
    }
}
