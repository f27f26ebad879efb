namespace DordaVio.Toolset.Shell
{
    using System;
    using System.Windows;

    /// <summary>
    /// Shows the messages of the application's file error reporting in message boxes owned by the main window, on the
    /// main window's thread whatever thread reports.
    /// </summary>
    internal sealed class MessageBoxUIHandler : IMessegeBoxUIHandler
    {
        private readonly IStyledMessageBoxHelper m_messageBoxHelper;
        private readonly ICurrentApplicationWrapper m_currentApplication;

        public MessageBoxUIHandler(IStyledMessageBoxHelper messageBoxHelper, ICurrentApplicationWrapper currentApplication)
        {
            m_messageBoxHelper = messageBoxHelper ?? throw new ArgumentNullException(nameof(messageBoxHelper));
            m_currentApplication = currentApplication ?? throw new ArgumentNullException(nameof(currentApplication));
        }

        public void ShowMessage(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            Window owner = m_currentApplication.MainWindow;
            if (owner != null && !owner.Dispatcher.CheckAccess())
            {
                owner.Dispatcher.Invoke(() => m_messageBoxHelper.Show(owner, message, title, buttons, image));
            }
            else
            {
                m_messageBoxHelper.Show(owner, message, title, buttons, image);
            }
        }
    }
}
