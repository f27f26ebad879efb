using System.ComponentModel;
using System.Windows;

namespace DordaVio.Toolset.Shell.Devices
{
    public partial class ImportFirmwareDialog
    {
        public ImportFirmwareDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Close() from either RoundButton lands here, so while AllowClose is false neither button
        /// can dismiss the dialog.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (e == null)
            {
                throw new System.ArgumentNullException(nameof(e));
            }

            // Only an ImportFirmwareViewModel can veto; any other DataContext lets the window
            // close.
            if (DataContext is ImportFirmwareViewModel viewModel && !viewModel.AllowClose)
            {
                e.Cancel = true;
            }

            // Called after setting Cancel so base handlers see the veto.
            base.OnClosing(e);
        }

        //Called when the Cancel button is clicked or the cross in the TopBar is clicked
        private void Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
