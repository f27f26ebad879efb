using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Asks whether to send a setup to the auxiliaries that can take it when others cannot
    /// (see <see cref="MissingAuxiliariesSendViewModel"/>): Send closes it with true.
    /// </summary>
    public partial class MissingAuxiliariesSendWindow : Window
    {
        public MissingAuxiliariesSendWindow()
        {
            InitializeComponent();
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
