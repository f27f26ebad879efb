using System;
using System.ComponentModel;
using DordaVio.Toolset.Send;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Provides a view model for the send progress window.
    /// </summary>
    public class SendProgressViewModel : NotifyPropertyChangedBase, IDisposable
    {
        #region Fields

        private SendProgress m_sendProgress;
        private bool m_sendCompleted;
        private double m_progressProportion;
        private string m_progressDetails;
        private string m_summary;
        private string m_resultText;

        /// <summary>
        /// Cached event args are reused on every notification; each name must match its property
        /// exactly or bindings will not update.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_sendCompletedPropertyChangedEventArgs = new PropertyChangedEventArgs("SendCompleted");
        private static readonly PropertyChangedEventArgs s_progressProportionPropertyChangedEventArgs = new PropertyChangedEventArgs("ProgressProportion");
        private static readonly PropertyChangedEventArgs s_progressDetailsPropertyChangedEventArgs = new PropertyChangedEventArgs("ProgressDetails");
        private static readonly PropertyChangedEventArgs s_summaryPropertyChangedEventArgs = new PropertyChangedEventArgs("Summary");
        private static readonly PropertyChangedEventArgs s_successPropertyChangedEventArgs = new PropertyChangedEventArgs("Success");
        private static readonly PropertyChangedEventArgs s_resultTextPropertyChangedEventArgs = new PropertyChangedEventArgs("ResultText");
        private static readonly PropertyChangedEventArgs s_allowCancelPropertyChangedEventArgs = new PropertyChangedEventArgs("AllowCancel");
        private static readonly PropertyChangedEventArgs s_showCancelWarningPropertyChangedEventArgs = new PropertyChangedEventArgs("ShowCancelWarning");
        private static readonly PropertyChangedEventArgs s_isLongRunningPropertyChangedEventArgs = new PropertyChangedEventArgs("IsLongRunning");

        #endregion

        #region Construction

        /// <summary>
        /// Initialises a new instance of the SendProgressViewModel class.
        /// </summary>
        /// <param name="sendProgress">The SendProgress object to connect to.</param>
        /// <exception cref="System.ArgumentNullException">sendProgress is null</exception>
        public SendProgressViewModel(SendProgress sendProgress)
        {
            if (sendProgress == null)
            {
                throw new ArgumentNullException("sendProgress");
            }

            // The command starts disabled; it takes the current AllowCancel below, and follows each
            // AllowCancelChanged after that.
            CancelCommand = new ParameterlessCommand(OnCancelCommand)
            {
                IsExecuteDisabled = true
            };
            m_sendProgress = sendProgress;
            // Handlers are attached before the current values are copied, so a change raised after
            // a value is read still reaches the view model.
            m_sendProgress.SummaryChanged += m_sendProgress_SummaryChanged;
            m_sendProgress.SendPhaseChanged += m_sendProgress_SendPhaseChanged;
            m_sendProgress.ProportionChanged += m_sendProgress_ProportionChanged;
            m_sendProgress.DetailsChanged += m_sendProgress_DetailsChanged;
            m_sendProgress.ResultChanged += m_sendProgress_ResultChanged;
            m_sendProgress.ResultTextChanged += m_sendProgress_ResultTextChanged;
            m_sendProgress.AllowCancelChanged += m_sendProgress_AllowCancelChanged;
            m_sendProgress.IsLongRunningChanged += m_sendProgress_IsLongRunningChanged;
            Summary = m_sendProgress.Summary;
            ProgressProportion = m_sendProgress.Proportion;
            ProgressDetails = m_sendProgress.Details;
            ResultText = m_sendProgress.ResultText;
            CancelCommand.IsExecuteDisabled = !m_sendProgress.AllowCancel;
            // Default warning; a caller may replace it afterwards, as the window does with an
            // object initializer.
            CancelWarning = SetupResources.CancelWarning_Send;
            // A send that already has a result opens as completed.
            UpdateSendCompleted();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the progress proportion value.
        /// </summary>
        public double ProgressProportion
        {
            get { return m_progressProportion; }
            private set { Set(s_progressProportionPropertyChangedEventArgs, ref m_progressProportion, value); }
        }

        /// <summary>
        /// Gets the progress details.
        /// </summary>
        public string ProgressDetails
        {
            get { return m_progressDetails; }
            private set { Set(s_progressDetailsPropertyChangedEventArgs, ref m_progressDetails, value); }
        }

        /// <summary>
        /// Gets the summary message.
        /// </summary>
        public string Summary
        {
            get { return m_summary; }
            private set { Set(s_summaryPropertyChangedEventArgs, ref m_summary, value); }
        }

        /// <summary>
        /// Gets the result text.
        /// </summary>
        public string ResultText
        {
            get { return m_resultText; }
            private set { Set(s_resultTextPropertyChangedEventArgs, ref m_resultText, value); }
        }

        /// <summary>
        /// Gets whether the send operation has completed.
        /// </summary>
        public bool SendCompleted
        {
            get { return m_sendCompleted; }
            private set
            {
                // SendCompletedChanged is raised only when Set reports that the value actually
                // changed, so repeated equal updates stay quiet.
                if (Set(s_sendCompletedPropertyChangedEventArgs, ref m_sendCompleted, value))
                {
                    OnSendCompletedChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the send completed value has changed.
        /// </summary>
        public event EventHandler SendCompletedChanged;

        /// <summary>
        /// Raises the SendCompletedChanged event.
        /// </summary>
        /// <param name="args">Event data associated with the event.</param>
        protected virtual void OnSendCompletedChanged(EventArgs args)
        {
            // Copying the delegate first keeps a handler removed on another thread from turning
            // null between the check and the call.
            var handler = SendCompletedChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Gets whether the operation was considered a success.
        /// </summary>
        public bool? Success
        {
            // Null while no result exists; any value means the send has finished.
            get { return m_sendProgress.Result; }
        }

        /// <summary>
        /// Occurs when a request is made to close the window.
        /// </summary>
        public event EventHandler CloseRequest;

        private void OnCloseRequest()
        {
            var handler = CloseRequest;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets whether the progress can be cancelled.
        /// </summary>
        public bool AllowCancel
        {
            get { return m_sendProgress.AllowCancel; }
        }

        /// <summary>
        /// Gets whether the cancel warning should be shown.
        /// </summary>
        public bool ShowCancelWarning
        {
            // The warning is hidden during the Send phase even when cancel is allowed.
            get { return m_sendProgress.AllowCancel && m_sendProgress.SendPhase != SendPhase.Send; }
        }

        /// <summary>
        /// Gets or sets the cancel warning message.
        /// </summary>
        public string CancelWarning { get; set; }

        /// <summary>
        /// Gets whether the process has been cancelled.
        /// </summary>
        public bool IsCanceled { get; private set; }

        /// <summary>
        /// Gets whether the operation can take a long time.
        /// </summary>
        /// <remarks>
        /// This is a hint to warn the user that the operation may take a while (for example when retrieving files, searching, etc).
        /// </remarks>
        public bool IsLongRunning
        {
            get { return m_sendProgress.IsLongRunning; }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Gets the cancel progress command.
        /// </summary>
        public ParameterlessCommand CancelCommand { get; private set; }

        /// <summary>
        /// Cancel is requested before the close request, so when OnClosing runs IsCanceled is
        /// already set and the cancel is not raised a second time.
        /// </summary>
        private void OnCancelCommand()
        {
            RaiseCancelRequest();
            OnCloseRequest();
        }

        /// <summary>
        /// Raises the cancel request.
        /// </summary>
        internal void RaiseCancelRequest()
        {
            // After Dispose nothing is forwarded and the flags stay unchanged.
            if (m_sendProgress != null)
            {
                // Marking the send completed first lets the window close at once, without waiting
                // for a result.
                SendCompleted = true;
                IsCanceled = true;
                m_sendProgress.RaiseCancelRequest();
            }
        }

        #endregion

        #region SendProgress changes

        private void m_sendProgress_SendPhaseChanged(object sender, EventArgs e)
        {
            // ShowCancelWarning can only change with the phase while cancel is allowed; otherwise
            // it stays false.
            if (AllowCancel)
            {
                OnPropertyChanged(s_showCancelWarningPropertyChangedEventArgs);
            }
        }

        private void m_sendProgress_ProportionChanged(object sender, EventArgs e)
        {
            ProgressProportion = m_sendProgress.Proportion;
        }

        private void m_sendProgress_DetailsChanged(object sender, EventArgs e)
        {
            ProgressDetails = m_sendProgress.Details;
        }

        private void m_sendProgress_SummaryChanged(object sender, EventArgs e)
        {
            Summary = m_sendProgress.Summary;
        }

        private void m_sendProgress_ResultTextChanged(object sender, EventArgs e)
        {
            ResultText = m_sendProgress.ResultText;
        }

        private void m_sendProgress_ResultChanged(object sender, EventArgs e)
        {
            // Success is announced only once a result exists, but completion is re-evaluated on
            // every result change.
            if (m_sendProgress.Result.HasValue)
            {
                OnPropertyChanged(s_successPropertyChangedEventArgs);
            }
            UpdateSendCompleted();
        }

        private void UpdateSendCompleted()
        {
            // Completed means a result of either kind, success or failure, is present.
            SendCompleted = m_sendProgress.Result.HasValue;
        }

        private void m_sendProgress_AllowCancelChanged(object sender, EventArgs e)
        {
            // ShowCancelWarning depends on AllowCancel, so both are announced.
            OnPropertyChanged(s_allowCancelPropertyChangedEventArgs);
            OnPropertyChanged(s_showCancelWarningPropertyChangedEventArgs);
            CancelCommand.IsExecuteDisabled = !m_sendProgress.AllowCancel;
        }

        private void m_sendProgress_IsLongRunningChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_isLongRunningPropertyChangedEventArgs);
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
            // Detaching every handler stops the SendProgress object from keeping this view model
            // alive or updating it after Dispose; the list must mirror the subscriptions in the
            // constructor.
            if (disposing && m_sendProgress != null)
            {
                m_sendProgress.SummaryChanged -= m_sendProgress_SummaryChanged;
                m_sendProgress.SendPhaseChanged -= m_sendProgress_SendPhaseChanged;
                m_sendProgress.ProportionChanged -= m_sendProgress_ProportionChanged;
                m_sendProgress.DetailsChanged -= m_sendProgress_DetailsChanged;
                m_sendProgress.ResultChanged -= m_sendProgress_ResultChanged;
                m_sendProgress.ResultTextChanged -= m_sendProgress_ResultTextChanged;
                m_sendProgress.AllowCancelChanged -= m_sendProgress_AllowCancelChanged;
                m_sendProgress.IsLongRunningChanged -= m_sendProgress_IsLongRunningChanged;
                // With no source left, a repeated Dispose and any later cancel request do nothing.
                m_sendProgress = null;
            }
        }

        #endregion
    }
}
