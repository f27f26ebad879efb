/*
 * Shows a confirmation window bound to a view model. The constructor binds it and subscribes to
 * the view model's close request, which closes the window. The Yes button sets a true dialog
 * result, and Dispose detaches the close handler.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// Interaction logic for ConfigurationWarningWindow.xaml
    /// </summary>
    public partial class ConfigurationWarningWindow : Window, IDisposable
    {
        #region Constructor
        /// <summary>
        /// Creates a new instance of the <see cref="ConfigurationWarningWindow"/> class.
        /// </summary>
        /// <param name="viewModel">View model</param>
        public ConfigurationWarningWindow(ConfigurationWarningViewModel viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }
            // DataContext is set before InitializeComponent so the XAML bindings find the view
            // model when the components are built.
            DataContext = viewModel;
            InitializeComponent();
            viewModel.CloseRequest += DataContext_CloseRequest;
        }
        #endregion

        #region IDisposable Region
        /// <summary>
        /// Releases all resources used by this <see cref="DordaVio.Toolset.Shell.Offload.ConfigurationWarningWindow" />.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Reads the view model back from DataContext to unsubscribe, so the view model's
                // event no longer holds a reference to this window.
                var viewModel = (DialogViewModel)DataContext;
                viewModel.CloseRequest -= DataContext_CloseRequest;
            }
        }
        #endregion

        #region Control events
        private void DataContext_CloseRequest(object sender, EventArgs e)
        {
            Close();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
        #endregion
    }
}
