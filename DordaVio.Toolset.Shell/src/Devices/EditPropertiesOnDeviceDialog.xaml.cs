/*
 * Dialog code-behind that blocks closing while its EditPropertiesOnDeviceViewModel data context
 * has AllowClose false; Cancel only requests a close, so it passes that same check.
 */
using System.ComponentModel;
using System.Windows;

namespace DordaVio.Toolset.Shell.Devices
{
    public partial class EditPropertiesOnDeviceDialog
    {
        public EditPropertiesOnDeviceDialog()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (e == null)
            {
                throw new System.ArgumentNullException(nameof(e));
            }

            // Any other or missing data context leaves closing allowed.
            if (DataContext is EditPropertiesOnDeviceViewModel viewModel && !viewModel.AllowClose)
            {
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
