namespace DordaVio.Toolset.Shell.Watch.View
{
    using System;
    using System.Windows.Controls;
    using DordaVio.Toolset.Shell.Watch.ViewModel;

    /// <summary>
    /// Interaction logic for ChartRecorderSettingsView.xaml: the graphs of a chart recorder beside the section's available
    /// channels that it does not show yet; the selections of both lists go to the view model.
    /// </summary>
    public partial class ChartRecorderSettingsView : UserControl, IDisposable
    {
        private readonly UnshownWatchChannels m_unshownChannels;

        public ChartRecorderSettingsView()
        {
            InitializeComponent();
            m_unshownChannels = new UnshownWatchChannels(availableChannelsPanel);
            DataContextChanged += (sender, e) => m_unshownChannels.Show(Settings?.WatchChannels, Settings?.ChartRecorderViewModel.Context);
        }

        private ChartRecorderSettingsViewModel Settings => DataContext as ChartRecorderSettingsViewModel;

        public void Dispose() => m_unshownChannels.Dispose();

        private void AvailableChannelsList_SelectionChanged(object sender, SelectionChangedEventArgs e) => Settings?.SetSelectedAvailableChannels(availableChannelsList.SelectedItems);

        private void DisplayedChannelsList_SelectionChanged(object sender, SelectionChangedEventArgs e) => Settings?.SetSelectedDisplayedChannels(displayedChannelsList.SelectedItems);
    }
}
