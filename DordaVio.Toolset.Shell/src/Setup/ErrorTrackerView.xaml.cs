using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// This class implements the error tracker view
    /// </summary>
    public partial class ErrorTrackerView : UserControl
    {
        /// <summary>
        /// The view model controlling the view
        /// </summary>
        private ErrorTrackerViewModel m_errorTrackerViewModel;

        /// <summary>
        /// The default constructor
        /// </summary>
        public ErrorTrackerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Event fired when a row is clicked
        /// </summary>
        /// <param name="sender">The message sender</param>
        /// <param name="e">The event arguments</param>
        private void Errors_RowClick(object sender, System.EventArgs e)
        {
            // The view model is set only by a data context change, so a click before then throws a
            // null reference exception.
            if (m_errorTrackerViewModel.NavigateToErrorCommand.CanExecute(null))
            {
                // User has selected an error, so navigate to it
                m_errorTrackerViewModel.NavigateToErrorCommand.Execute(null);
            }
        }

        /// <summary>
        /// Event fired when a row is copied
        /// </summary>
        /// <param name="sender">The message sender</param>
        /// <param name="e">The event arguments</param>
        private void Errors_RowCopy(object sender, System.EventArgs e)
        {
            // Copy runs only when the command allows it, so with nothing selected the clipboard is
            // left unchanged.
            if (m_errorTrackerViewModel.CopyErrorCommand.CanExecute(null))
            {
                // User has selected an error, so copy it
                m_errorTrackerViewModel.CopyErrorCommand.Execute(null);
            }
        }

        /// <summary>
        /// Event fired when a data context has changed
        /// </summary>
        /// <param name="sender">The message sender</param>
        /// <param name="e">The event arguments</param>
        private void ErrorTrackerView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(m_errorTrackerViewModel, e.NewValue))
            {
                // Each new data context replaces the kept view model, so commands target the
                // current view model. The cast throws if the new context is not an
                // ErrorTrackerViewModel.
                m_errorTrackerViewModel = (ErrorTrackerViewModel)e.NewValue;
            }
        }
    }
}
