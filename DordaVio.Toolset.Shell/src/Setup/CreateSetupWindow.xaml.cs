/*
 * Shows the setup-creation view model in a window that closes itself when the view model raises
 * IsCompleteChanged, and cancels any close while the view model's AllowClose is false. A null view
 * model leaves no handler attached and closing unrestricted.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.ComponentModel;
    using System.Windows;

    public partial class CreateSetupWindow : Window
    {
        #region Constructor

        public CreateSetupWindow(CreateSetupViewModel viewModel)
        {
            InitializeComponent();

            // Set view model
            DataContext      = viewModel;
            m_viewModel      = viewModel;

            // Subscribe to event
            if (m_viewModel != null)
            {
                // This subscription is the only path by which completion closes the window.
                m_viewModel.IsCompleteChanged += m_viewModel_IsCompleteChanged;
            }
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Every Close call, from the Cancel button or the completion handler, also passes through
        /// here, so a false AllowClose keeps the window open in those cases too.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Sanitize
            if (e == null)
            {
                // Throw an exception
                throw new ArgumentNullException("e");
            }

            // Check if we are allowed to close
            if (m_viewModel != null && !m_viewModel.AllowClose)
            {
                // Cancel event
                e.Cancel = true;
            }

            // Now pass the events through
            base.OnClosing(e);
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            // Close window
            Close();
        }

        private void m_viewModel_IsCompleteChanged(object sender, EventArgs e)
        {
            // Unsubscribing first means a later IsCompleteChanged does not call Close again.
            m_viewModel.IsCompleteChanged -= m_viewModel_IsCompleteChanged;

            // Close window
            Close();
        }

        #endregion Methods

        #region Fields

        /// <summary>
        /// May be null, which is why the constructor and OnClosing check it.
        /// </summary>
        readonly CreateSetupViewModel m_viewModel;

        #endregion
    }
}
