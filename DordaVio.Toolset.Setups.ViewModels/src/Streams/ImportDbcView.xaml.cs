using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// Interaction logic for ImportDbcView.xaml: the DBC import wizard that the streams view shows while its
    /// <see cref="StreamsRootViewModel.DbcImportWizardVisible"/> is set. The wizard's steps are methods of
    /// <see cref="ImportDbcViewModel"/>, which the buttons call.
    /// </summary>
    public partial class ImportDbcView : UserControl
    {
        public ImportDbcView()
        {
            InitializeComponent();
        }

        private ImportDbcViewModel ViewModel
        {
            get { return DataContext as ImportDbcViewModel; }
        }

        private void Parse_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.Parse();
        }

        private void GenerateStream_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.GenerateStream();
        }

        /// <summary>
        /// Adds the stream generated to the setup and closes the wizard.
        /// </summary>
        private void Finish_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.Finish();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.Cancel();
        }
    }
}
