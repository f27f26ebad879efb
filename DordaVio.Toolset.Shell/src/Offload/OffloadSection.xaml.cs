using System.Windows;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// The Data section: the devices and RLU files with their outings (DataContext: <see cref="OffloadSectionViewModel"/>).
    /// </summary>
    public partial class OffloadSection : System.Windows.Controls.UserControl
    {
        public OffloadSection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the outing of the row with the application its file type is opened with.
        /// </summary>
        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            ((OutingViewModel)((FrameworkElement)sender).DataContext).Open();
        }
    }
}
