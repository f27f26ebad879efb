namespace DordaVio.Toolset.Shell.Watch.View
{
    using System;
    using DordaVio.Toolset.Shell.Watch.ViewModel;

    /// <summary>
    /// Interaction logic for WatchSettingsView.xaml: the settings of the live data map, over a view model of its own
    /// that is disposed with the view.
    /// </summary>
    public partial class WatchSettingsView : System.Windows.Controls.UserControl, IDisposable
    {
        private readonly WatchSettingsViewModel m_viewModel = new WatchSettingsViewModel();

        public WatchSettingsView()
        {
            InitializeComponent();
            DataContext = m_viewModel;
        }

        public void Dispose()
        {
            m_viewModel.Dispose();
        }
    }
}
