using System;
using System.Windows;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Interaction logic for SendProgressWindow.xaml
    /// </summary>
    public partial class SendProgressWindow : Window, IDisposable
    {
        #region Fields

        private SendProgressViewModel m_sendProgressViewModel;

        #endregion

        #region Methods

        #region Construction

        /// <summary>
        /// Initialises a new instance of the SendProgressWindow class.
        /// </summary>
        /// <param name="sendProgress">The SendProgress object to connect to.</param>
        /// <exception cref="System.ArgumentNullException">sendProgress is null</exception>
        public SendProgressWindow(SendProgress sendProgress)
            : this(sendProgress, SetupResources.SendTitle_Send, SetupResources.CancelWarning_Send)
        {
        }

        /// <summary>
        /// Initialises a new instance of the SendProgressWindow class with a specified title and cancel warning.
        /// </summary>
        /// <param name="sendProgress">The SendProgress object to connect to.</param>
        /// <param name="title">The send window title.</param>
        /// <param name="cancelWarning">The cancel warning message.</param>
        /// <exception cref="System.ArgumentNullException">sendProgress is null
        ///   -or-
        /// title is null or empty
        ///   -or-
        /// cancelWarning is null or empty</exception>
        public SendProgressWindow(SendProgress sendProgress, string title, string cancelWarning)
        {
            if (sendProgress == null)
            {
                throw new ArgumentNullException("sendProgress");
            }
            if (string.IsNullOrEmpty(title))
            {
                throw new ArgumentNullException("title");
            }
            if (string.IsNullOrEmpty(cancelWarning))
            {
                throw new ArgumentNullException("cancelWarning");
            }

            InitializeComponent();
            Title = title;
            // The initializer runs after the view model constructor, so this warning replaces the
            // default resource text set there.
            m_sendProgressViewModel = new SendProgressViewModel(sendProgress)
            {
                CancelWarning = cancelWarning
            };
            // The view model raises CloseRequest after its cancel command has requested
            // cancellation; the window removes this handler again in Dispose.
            m_sendProgressViewModel.CloseRequest += m_sendProgressViewModel_CloseRequest;
            DataContext = m_sendProgressViewModel;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Disposes of resources used by the instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of resources used by the instance.
        /// </summary>
        /// <param name="disposing">True if being called from the Dispose() method, otherwise false for a finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Nulling the view model makes a second Dispose do nothing, and OnClosing then lets
            // the window close without any checks.
            if (disposing && m_sendProgressViewModel != null)
            {
                m_sendProgressViewModel.CloseRequest -= m_sendProgressViewModel_CloseRequest;
                m_sendProgressViewModel.Dispose();
                m_sendProgressViewModel = null;
            }
        }

        #endregion

        #endregion

        #region Event handlers

        private void m_sendProgressViewModel_CloseRequest(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Raises the System.Windows.Window.Closing event just before the System.Windows.Window is closed.
        /// </summary>
        /// <param name="e">Event data assosiated with the event.</param>
        /// <exception cref="System.ArgumentNullException">e is null</exception>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            if (m_sendProgressViewModel != null)
            {
                // Closing while cancel is allowed and not yet requested counts as a cancel;
                // e.Cancel stays false, so the window closes.
                if (m_sendProgressViewModel.AllowCancel && !m_sendProgressViewModel.IsCanceled)
                {
                    m_sendProgressViewModel.RaiseCancelRequest();
                }
                else if (m_sendProgressViewModel.SendCompleted == false)
                {
                    // Cancel is not allowed and no result exists yet, so the window stays open.
                    // After a cancel, SendCompleted is already true, so closing goes ahead.
                    e.Cancel = true;
                }
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// The OK button closes through the same OnClosing rules as any other close.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
