namespace DordaVio.Toolset.Shell.Watch.View
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using DordaVio.Toolset.Shell.Watch.ViewModel;

    /// <summary>
    /// Interaction logic for TabularOutingReportSettingsView.xaml: the telltales of an outing report beside the available
    /// telltales that it does not show yet (made for the view model, refreshed as its telltales change and disposed with
    /// the view, as the page disposes the settings control it closes); the selections of both lists go to the view model.
    /// </summary>
    public partial class TabularOutingReportSettingsView : UserControl, IDisposable
    {
        private ObservableCollection<string> m_shown;
        private AvailableTelltales m_availableTelltales;

        public TabularOutingReportSettingsView()
        {
            InitializeComponent();
            DataContextChanged += TabularOutingReportSettingsView_DataContextChanged;
        }

        private TabularOutingReportSettingsViewModel Settings => DataContext as TabularOutingReportSettingsViewModel;

        public void Dispose()
        {
            if (m_shown != null)
            {
                m_shown.CollectionChanged -= Shown_CollectionChanged;
                m_shown = null;
            }

            m_availableTelltales?.Dispose();
            m_availableTelltales = null;
        }

        private void TabularOutingReportSettingsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Dispose();
            if (Settings != null)
            {
                ObservableCollection<string> shown = m_shown = Settings.DisplayedTelltales;
                m_availableTelltales = new AvailableTelltales(telltale => !shown.Contains(telltale), Settings.TabularOutingReportViewModel.Context);
                m_shown.CollectionChanged += Shown_CollectionChanged;
            }

            availableTelltalesPanel.DataContext = m_availableTelltales;
        }

        private void Shown_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => m_availableTelltales.RefreshNames();

        private void AvailableTelltalesList_SelectionChanged(object sender, SelectionChangedEventArgs e) => Settings?.SetSelectedAvailableTelltales(availableTelltalesList.SelectedItems);

        private void DisplayedTelltalesList_SelectionChanged(object sender, SelectionChangedEventArgs e) => Settings?.SetSelectedDisplayedTelltales(displayedTelltalesList.SelectedItems);
    }
}
