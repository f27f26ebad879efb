/*
 * Hosts an ApplyMergeFileViewModel in a window. The view model becomes the binding source, gets a
 * reference back to the window, and closes the window by raising its Close event.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Windows;
    using DordaVio.Toolset.Setups;

    public partial class ApplyMergeFileWindow : Window
    {
        internal ApplyMergeFileWindow(ApplyMergeFileViewModel viewModel)
        {
            if (viewModel == null) throw new ArgumentNullException(nameof(viewModel));

            InitializeComponent();

            DataContext = viewModel;

            viewModel.Window = this;

            viewModel.Close += viewModel_Close;
        }

        /// <summary>
        /// Detaches the handler before closing, so a later Close event from the same view model
        /// does not try to close this window again.
        /// </summary>
        private void viewModel_Close(object sender, EventArgs e)
        {
            ((ApplyMergeFileViewModel)DataContext).Close -= viewModel_Close;
            Close();
        }
    }
}
