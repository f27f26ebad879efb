/*
 * Shows a modal prompt, with title and text taken from resources, saying the setup must be
 * upgraded before sending. Upgrade sets DialogResult to true. Cancel only closes the window, so
 * ShowDialog returns false and the caller can tell the two answers apart.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;

    /// <summary>
    /// Interaction logic for AutoUpgradeSetupWindow.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "USed to implement base 'UpdateCanExecute'.")]
    public partial class AutoUpgradeSetupWindow : Window
    {
        public AutoUpgradeSetupWindow()
        {
            this.InitializeComponent();
            this.Title = SetupResources.UpgradeSetupTitle;
            this.description.Text = SetupResources.SetupNeedsUpgradingBeforeSendPrompt;
        }
        
        private void upgrade_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
