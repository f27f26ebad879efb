using System;
using System.Collections.Generic;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents the progress of a send operation.
    /// </summary>
    public class SendProgress : MarshalByRefObject
    {
        #region instance variables

        /// <summary>
        /// The summary
        /// </summary>
        private string m_summary;

        /// <summary>
        /// The send phase
        /// </summary>
        private SendPhase m_sendPhase;

        /// <summary>
        /// The proportion
        /// </summary>
        private double m_proportion;

        /// <summary>
        /// The details
        /// </summary>
        private string m_details;

        /// <summary>
        /// The result
        /// </summary>
        private bool? m_result;

        /// <summary>
        /// The result text
        /// </summary>
        private string m_resultText;

        /// <summary>
        /// The allow cancel
        /// </summary>
        private bool m_allowCancel;

        /// <summary>
        /// The is long running
        /// </summary>
        private bool m_isLongRunning;

        /// <summary>
        /// Each event gets its own cross-domain invocation list so handlers in other application
        /// domains can subscribe through this remoted object.
        /// </summary>
        private readonly CrossAppDomainEventInvocationList<EventArgs> m_summaryChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        private readonly CrossAppDomainEventInvocationList<EventArgs> m_sendPhaseChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        private readonly CrossAppDomainEventInvocationList<EventArgs> m_proportionChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        private readonly CrossAppDomainEventInvocationList<EventArgs> m_detailsChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        private readonly CrossAppDomainEventInvocationList<EventArgs> m_resultChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        private readonly CrossAppDomainEventInvocationList<EventArgs> m_resultTextChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        private readonly CrossAppDomainEventInvocationList<EventArgs> m_allowCancelChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        /// <summary>
        /// This list backs the CancelRequest event, which is raised by a method rather than by a
        /// property change.
        /// </summary>
        private readonly CrossAppDomainEventInvocationList<EventArgs> m_cancelRequestChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        private readonly CrossAppDomainEventInvocationList<EventArgs> m_cacheSentDynamicDataSetValuesChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        private readonly CrossAppDomainEventInvocationList<EventArgs> m_longRunningChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        /// <summary>
        /// The proportion reported when the operation succeeds.
        /// </summary>
        private const double s_successResult = 1.0;

        /// <summary>
        /// The proportion reported when the operation fails.
        /// </summary>
        private const double s_errorResult = 1.1;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SendProgress" /> class.
        /// </summary>
        /// <param name="uniqueIdentifier">The unique identifier.</param>
        /// <param name="metadataVersion">The metadata version.</param>
        /// <param name="targetAuxiliaries">The target auxiliaries.</param>
        public SendProgress(Guid uniqueIdentifier, Version metadataVersion, IList<string> targetAuxiliaries)
        {
            SetupToSend = uniqueIdentifier;
            MetadataVersion = metadataVersion;
            TargetAuxiliaries = targetAuxiliaries;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SendProgress" /> class.
        /// </summary>
        /// <param name="uniqueIdentifier">The unique identifier.</param>
        public SendProgress(Guid uniqueIdentifier)
        {
            SetupToSend = uniqueIdentifier;
            SendingUpdates = true;
        }

        #region events

        /// <summary>
        /// Occurs when the <see cref="Summary" /> property has changed.
        /// </summary>
        public event EventHandler<EventArgs> SummaryChanged
        {
            add { m_summaryChanged.AddHandler(value); }
            remove { m_summaryChanged.RemoveHandler(value); }
        }

        /// <summary>
        /// Occurs when the <see cref="SendPhase" /> property has changed.
        /// </summary>
        public event EventHandler<EventArgs> SendPhaseChanged
        {
            add { m_sendPhaseChanged.AddHandler(value); }
            remove { m_sendPhaseChanged.RemoveHandler(value); }
        }

        /// <summary>
        /// Occurs when the <see cref="Proportion" /> property has changed.
        /// </summary>
        public event EventHandler<EventArgs> ProportionChanged
        {
            add { m_proportionChanged.AddHandler(value); }
            remove { m_proportionChanged.RemoveHandler(value); }
        }

        /// <summary>
        /// Occurs when the <see cref="Details" /> property has changed.
        /// </summary>
        public event EventHandler<EventArgs> DetailsChanged
        {
            add { m_detailsChanged.AddHandler(value); }
            remove { m_detailsChanged.RemoveHandler(value); }
        }

        /// <summary>
        /// Occurs when the <see cref="Result" /> property has changed.
        /// </summary>
        public event EventHandler<EventArgs> ResultChanged
        {
            add { m_resultChanged.AddHandler(value); }
            remove { m_resultChanged.RemoveHandler(value); }
        }

        /// <summary>
        /// Occurs when the <see cref="ResultText" /> property has changed.
        /// </summary>
        public event EventHandler<EventArgs> ResultTextChanged
        {
            add { m_resultTextChanged.AddHandler(value); }
            remove { m_resultTextChanged.RemoveHandler(value); }
        }

        /// <summary>
        /// Occurs when the <see cref="AllowCancel" /> property has changed.
        /// </summary>
        public event EventHandler<EventArgs> AllowCancelChanged
        {
            add { m_allowCancelChanged.AddHandler(value); }
            remove { m_allowCancelChanged.RemoveHandler(value); }
        }

        /// <summary>
        /// Occurs when a cancel request is made.
        /// </summary>
        public event EventHandler<EventArgs> CancelRequest
        {
            add { m_cancelRequestChanged.AddHandler(value); }
            remove { m_cancelRequestChanged.RemoveHandler(value); }
        }

        /// <summary>
        /// Occurs when <see cref="IsLongRunning" /> changes.
        /// </summary>
        public event EventHandler<EventArgs> IsLongRunningChanged
        {
            add { m_longRunningChanged.AddHandler(value); }
            remove { m_longRunningChanged.RemoveHandler(value); }
        }

        /// <summary>
        /// Occurs when sent dynamic dataset values should be cached.
        /// </summary>
        public event EventHandler<EventArgs> CacheSentDynamicDataSetValues
        {
            add { m_cacheSentDynamicDataSetValuesChanged.AddHandler(value); }
            remove { m_cacheSentDynamicDataSetValuesChanged.RemoveHandler(value); }
        }
        #endregion

        #region properties

        /// <summary>
        /// Gets the setup to send.
        /// </summary>
        /// <value>The setup to send.</value>
        public Guid SetupToSend { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [sending updates].
        /// </summary>
        /// <value><c>true</c> if [sending updates]; otherwise, <c>false</c>.</value>
        public bool SendingUpdates { get; private set; }

        /// <summary>
        /// Gets the metadata version.
        /// </summary>
        /// <value>The metadata version.</value>
        public Version MetadataVersion { get; private set; }

        /// <summary>
        /// Gets the target auxiliaries.
        /// </summary>
        /// <value>The target auxiliaries.</value>
        public IEnumerable<string> TargetAuxiliaries { get; private set; }

        /// <summary>
        /// Gets or sets the phase of the send process.
        /// </summary>
        /// <value>The send phase.</value>
        public SendPhase SendPhase
        {
            get => m_sendPhase;
            set
            {
                // The value is compared before the result check, so assigning the current phase
                // after a result is set does not throw.
                if (value != m_sendPhase)
                {
                    ThrowIfResultSet();
                    m_sendPhase = value;
                    OnSendPhaseChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raises the send phase changed.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnSendPhaseChanged(EventArgs args)
        {
            m_sendPhaseChanged.RaiseEvent(this, args);
        }

        /// <summary>
        /// Gets or sets the proportion of the overall operation that has been completed.
        /// </summary>
        /// <value>The proportion.</value>
        public double Proportion
        {
            get => m_proportion;
            set
            {
                // Exact floating-point comparison: any change in value, however small, raises the
                // event.
                if (m_proportion != value)
                {
                    ThrowIfResultSet();
                    m_proportion = value;
                    OnProportionChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raises the proportion changed.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnProportionChanged(EventArgs args)
        {
            m_proportionChanged.RaiseEvent(this, args);
        }

        /// <summary>
        /// Gets or sets a human-readable description of the current operation.
        /// </summary>
        /// <value>The details.</value>
        public string Details
        {
            get => m_details;
            set
            {
                // Unlike the other setters this one has no equality check, so every assignment
                // raises DetailsChanged and throws once a result is set.
                ThrowIfResultSet();
                m_details = value;
                OnDetailsChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the details changed.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnDetailsChanged(EventArgs args)
        {
            m_detailsChanged.RaiseEvent(this, args);
        }

        /// <summary>
        /// Gets or sets the summary of the overall progress for the operation.
        /// </summary>
        /// <value>The summary.</value>
        public string Summary
        {
            get => m_summary;
            set
            {
                // An unchanged value is ignored before the result check, so re-assigning the same
                // summary never throws.
                if (m_summary != value)
                {
                    ThrowIfResultSet();
                    m_summary = value;
                    OnSummaryChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raises the summary changed.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnSummaryChanged(EventArgs args)
        {
            m_summaryChanged.RaiseEvent(this, args);
        }

        /// <summary>
        /// Gets or sets the result of the operation.
        /// Once set, this property cannot be changed.
        /// </summary>
        /// <value>The result.</value>
        public bool? Result
        {
            get => m_result;
            set
            {
                // Only one assignment is allowed, even a null one. A later assignment of any value
                // throws.
                ThrowIfResultSet();
                // The final state is written before m_result is stored, because once it is stored
                // ThrowIfResultSet would reject the Details and Proportion setters. For example,
                // assigning false sets AllowCancel to false, Details to empty and Proportion to
                // 1.1, and then raises ResultChanged.
                if (value.HasValue)
                {
                    AllowCancel = false;
                    Details = string.Empty;
                    Proportion = value.Value ? s_successResult : s_errorResult;
                }

                // A null value is stored and raises ResultChanged but leaves the result unset, so
                // further changes are still allowed.
                m_result = value;
                OnResultChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the result changed.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnResultChanged(EventArgs args)
        {
            m_resultChanged.RaiseEvent(this, args);
        }

        /// <summary>
        /// Gets or sets a summary text of the operation result, suitable for presentation to the user.
        /// </summary>
        /// <value>The result text.</value>
        public string ResultText
        {
            get => m_resultText;
            set
            {
                if (value != m_resultText)
                {
                    ThrowIfResultSet();
                    m_resultText = value;
                    OnResultTextChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raises the result text changed.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnResultTextChanged(EventArgs args)
        {
            m_resultTextChanged.RaiseEvent(this, args);
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is able to be cancelled.
        /// </summary>
        /// <value><c>true</c> if this instance is allowed to be cancelled; otherwise, <c>false</c>.</value>
        public bool AllowCancel
        {
            // AllowCancel has no result check, so it can still change after completion.
            get => m_allowCancel;
            set
            {
                if (value != m_allowCancel)
                {
                    m_allowCancel = value;
                    OnAllowCancelChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raises the allow cancel changed.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnAllowCancelChanged(EventArgs args)
        {
            m_allowCancelChanged.RaiseEvent(this, args);
        }

        /// <summary>
        /// Raises a request to cancel the operation.
        /// </summary>
        public void RaiseCancelRequest()
        {
            // Cancelling is turned off before the request is raised, so a second request cannot be
            // made while handlers run.
            AllowCancel = false;
            m_cancelRequestChanged.RaiseEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is long running.
        /// </summary>
        /// <value><c>true</c> if this instance is long running; otherwise, <c>false</c>.</value>
        public bool IsLongRunning
        {
            get => m_isLongRunning;
            set
            {
                if (value != m_isLongRunning)
                {
                    ThrowIfResultSet();
                    m_isLongRunning = value;
                    OnIsLongRunningChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raises the is long running changed.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected virtual void OnIsLongRunningChanged(EventArgs args)
        {
            m_longRunningChanged.RaiseEvent(this, args);
        }

        /// <summary>
        /// Signals other AppDomains that they should cache sent dynamic dataset values.
        /// </summary>
        public void RaiseCacheSentDynamicDataSetValues()
        {
            // No result check here, so this event can be raised after the operation has finished.
            m_cacheSentDynamicDataSetValuesChanged.RaiseEvent(this, EventArgs.Empty);
        }

        #region helper methods

        /// <summary>
        /// Throws an exception if the result is set.
        /// </summary>
        /// <param name="caller">The caller.</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void ThrowIfResultSet([System.Runtime.CompilerServices.CallerMemberName]string caller = null)
        {
            // Every setter except AllowCancel calls this method; caller is filled in by the
            // compiler with the calling property's name, for the exception message.
            if (m_result.HasValue)
            {
                throw new InvalidOperationException("Cannot set property " + caller + " after result has been set.");
            }
        }

        #endregion
        #endregion
    }
}
