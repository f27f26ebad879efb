/*
 * A WPF window bound to a setup-restore view model, which closes itself when that view model
 * raises RequestClose. The constructor makes the view model the DataContext and subscribes to the
 * event before loading the XAML. Dispose removes the subscription.
 */
using System;

using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Interaction logic for SetupRestoreDialog.xaml
    /// </summary>
    public partial class SetupRestoreDialog : Window, IDisposable
    {
        private readonly ISetupRestoreViewModel m_viewModel;

        /// <summary>Constructor.</summary>
        public SetupRestoreDialog(ISetupRestoreViewModel viewModel)
        {
            if (viewModel == null) throw new ArgumentNullException("viewModel");

            this.DataContext = viewModel;
            m_viewModel = viewModel;

            // Lets the view model end the dialog without holding a reference to the window.
            m_viewModel.RequestClose += m_viewModel_RequestClose;

            InitializeComponent();
        }

        /// <summary>Releases resources.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Disposable Pattern.</summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_viewModel != null)
                {
                    // Removing the handler drops the view model's delegate reference to this
                    // window, so a view model that lives longer no longer keeps it reachable.
                    m_viewModel.RequestClose -= m_viewModel_RequestClose;
                }
            }
        }

        /// <summary>Close Event.</summary>
        /// <param name="sender">The view model.</param>
        /// <param name="e">The arguments.</param>
        private void m_viewModel_RequestClose(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
