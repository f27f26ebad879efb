using System;
using System.Windows;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Reports a failed file operation: the exception goes to the log, and the user is told what
    /// failed through the message box handler the program registers. Until a handler is
    /// registered (a program without a user interface) the failure is only logged.
    /// </summary>
    public static class FileExceptionReporting
    {
        private static IMessegeBoxUIHandler s_messageBoxUIHandler;

        /// <summary>
        /// Sets the handler that shows the messages from now on.
        /// </summary>
        public static void RegisterMessageBoxUIHandler(IMessegeBoxUIHandler messageBoxUIHandler)
        {
            s_messageBoxUIHandler = messageBoxUIHandler;
        }

        /// <summary>
        /// Logs the exception and shows the user what failed, with the exception's message.
        /// </summary>
        /// <param name="source">The log source of the caller.</param>
        /// <param name="exception">The exception the file operation raised.</param>
        /// <param name="whatFailed">What the user was doing, e.g. "Failed to export the DBC file".</param>
        public static void LogExceptionAndShowMessage(string source, Exception exception, string whatFailed)
        {
            LogExceptionAndShowMessage(source, exception, whatFailed, null);
        }

        /// <summary>
        /// Logs the exception and shows the user what failed, with the exception's message and, when given, a
        /// further hint (e.g. what the user can do instead).
        /// </summary>
        public static void LogExceptionAndShowMessage(string source, Exception exception, string whatFailed, string additionalInformation)
        {
            Log.Add(source, exception);

            IMessegeBoxUIHandler handler = s_messageBoxUIHandler;
            if (handler != null)
            {
                string message = whatFailed + Environment.NewLine + Environment.NewLine + exception.Message;
                if (!string.IsNullOrEmpty(additionalInformation))
                    message += Environment.NewLine + Environment.NewLine + additionalInformation;
                handler.ShowMessage(message, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
