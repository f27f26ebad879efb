using System;
using System.ComponentModel;
using System.Linq;

using DordaVio.CodeLoading;
using DordaVio.Diagnostics;

namespace Qualefen.Chp.FirmwareUpdate
{
    /// <summary>
    /// Represents an operation to update the CHP's firmware.
    /// </summary>
    public abstract class UpdateFirmwareOperation
    {
        private const string s_logSource = nameof(UpdateFirmwareOperation);

        /// <summary>
        /// The step proportion is logged only once it rises by more than this amount since the last
        /// logged value, e.g. 0.00 then 0.06, but not 0.05.
        /// </summary>
        private const double s_progressLoggingThreshold = 0.05 /* 5% */;

        /// <summary>
        /// The payload currently being sent; once it is set, no more files can be queued.
        /// </summary>
        private CodeLoadingPayload m_payload;
        private UpdateFirmwareStep m_step;
        private double m_stepProportion;
        private double m_previouslyLoggedStepProportion;
        private double m_deviceReportedProgress;
        private string m_deviceReportedStage;
        private string m_summary;
        private bool m_isProgrammingComplete;
        /// <summary>
        /// Initialises a new instance of the <see cref="UpdateFirmwareOperation"/> class.
        /// </summary>
        /// <param name="codePackage">
        /// The code package to apply.
        /// </param>
        protected UpdateFirmwareOperation(CodePackage.ICodePackage codePackage, TimeSpan timeout) : this(timeout)
        {
            if (codePackage == null)
            {
                throw new ArgumentNullException(nameof(codePackage));
            }
            Log.Add(Severity.Info, s_logSource, "Applying code package: {0}", codePackage.Manifest.Title);
            CodePackage = codePackage;
        }
        
        /// <summary>
        /// Initialises a new instance of the <see cref="UpdateFirmwareOperation"/> class.
        /// </summary>
        protected UpdateFirmwareOperation(TimeSpan timeout)
        {
            Timeout = timeout;
        }
        private readonly System.Collections.Generic.Queue<CodeLoadingPayload> m_payloads = new System.Collections.Generic.Queue<CodeLoadingPayload>();
        /// <summary>
        /// Enqueues a code file to be sent to the CHP.
        /// </summary>
        /// <param name="payload">
        /// The payload holding the code file to send to the CHP.
        /// </param>
        protected void EnqueueCodeFile(CodeLoadingPayload payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }
            // Queuing is refused once any payload has been dequeued, so the queue can only be
            // filled before sending starts.
            if (m_payload != null)
            {
                throw new NotSupportedException("Unable to add payload during execution of operation.");
            }
            Log.Add(Severity.Info, s_logSource, "Queuing update for: {0}", payload.CodeFile.DisplayName);
            m_payloads.Enqueue(payload);
        }

        /// <summary>
        /// Removes a code payload that is queued to be sent to the CHP and
        /// assigns it to the <see cref="Payload"/> property.
        /// </summary>
        /// <returns>
        /// The <see cref="CodeLoadingPayload"/> removed from the queue.
        /// </returns>
        public CodeLoadingPayload DequeueCodeFile()
        {
            // Throws InvalidOperationException when the queue is empty; check CodeFileQueueLength
            // first.
            Payload = m_payloads.Dequeue();
            return Payload;
        }

        /// <summary>
        /// Gets the number of code files in the queue.
        /// </summary>
        public int CodeFileQueueLength
        {
            get { return m_payloads.Count; }
	    }

        /// <summary>
        /// Gets the payload being sent during the operation. May be <see langword="null"/> during certain operation
        /// steps.
        /// </summary>
        public CodeLoadingPayload Payload
        {
            get { return m_payload; }
            // The change event fires only on a real change of reference, so dequeuing the same
            // payload again raises nothing.
            private set
            {
                if (m_payload != value)
                {
                    m_payload = value;
                    OnPayloadChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Payload"/> property changes.
        /// </summary>
        public event EventHandler PayloadChanged;

        private void OnPayloadChanged(EventArgs args)
        {
            PayloadChanged?.Invoke(this, args);
        }


        /// <summary>
        /// Gets a value indicating whether or not the payload should be sent even if any of the updates fail.
        /// </summary>
        public bool HasPayloadsToSendEvenIfUpdatesFail =>
            m_payloads.Any(p => p.SendEvenIfUpdatesFail);

        /// <summary>
        /// Gets the step of the firmware update operation that is currently being performed.
        /// </summary>
        public UpdateFirmwareStep Step
        {
            get { return m_step; }
            protected set
            {
                // A new step restarts both the proportion and the logging baseline at zero, so
                // progress logging begins afresh for each step.
                if (m_step != value)
                {
                    m_step = value;
                    m_stepProportion = 0;
                    m_previouslyLoggedStepProportion = 0;
                    OnStepChanged(EventArgs.Empty);
                    // The proportion event is raised here too because the proportion was just
                    // reset to zero without going through its setter.
                    OnStepProportionChanged(EventArgs.Empty);

                    Log.Add(Severity.Info, s_logSource, "Step: {0}", m_step);
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Step"/> property changes.
        /// </summary>
        public event EventHandler StepChanged;

        private void OnStepChanged(EventArgs args)
        {
            StepChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets the proportion of the current step that has been completed, where zero means 0% and one means 100%.
        /// </summary>
        public double StepProportion
        {
            get
            {
                return m_stepProportion;
            }
            protected set
            {
                // Unlike the other setters, this one raises its event even when the value is
                // unchanged.
                m_stepProportion = value;
                OnStepProportionChanged(EventArgs.Empty);
                // Only a rise is logged; a falling proportion never passes the threshold and
                // leaves the baseline as it is.
                if (m_stepProportion - m_previouslyLoggedStepProportion > s_progressLoggingThreshold)
                {
                    Log.Add(Severity.Info, s_logSource, "Step progress: {0:P0}", m_stepProportion);
                    m_previouslyLoggedStepProportion = m_stepProportion;
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="StepProportion"/> property changes.
        /// </summary>
        public event EventHandler StepProportionChanged;

        /// <summary>
        /// Raises the <see cref="StepProportionChanged"/> event.
        /// </summary>
        /// <param name="args">
        /// <see cref="EventArgs"/> object that provides the arguments for the event.
        /// </param>
        protected virtual void OnStepProportionChanged(EventArgs args)
        {
            StepProportionChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets the proportion of the device section if of the current step that has been completed,
        /// where zero means 0% and one means 100%.
        /// </summary>
        public double DeviceReportedProgress
        {
            get { return m_deviceReportedProgress; }
            protected set
            {
                if (m_deviceReportedProgress != value)
                {
                    m_deviceReportedProgress = value;
                    OnDeviceReportedProgressChanged(EventArgs.Empty);
                    // Logged as a percentage, e.g. 0.42 is written as 42.
                    Log.Add(Severity.Info, s_logSource, "Device Progress: {0}", m_deviceReportedProgress*100);
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="DeviceReportedProgress"/> property changes.
        /// </summary>
        public event EventHandler DeviceReportedProgressChanged;

        /// <summary>
        /// Raises the <see cref="DeviceReportedProgressChanged"/> event.
        /// </summary>
        /// <param name="args">
        /// <see cref="EventArgs"/> object that provides the arguments for the event.
        /// </param>
        protected virtual void OnDeviceReportedProgressChanged(EventArgs args)
        {
            DeviceReportedProgressChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets the device reported stage.
        /// </summary>
        public string DeviceReportedStage
        {
            get { return m_deviceReportedStage; }
            protected set
            {
                // The comparison is by string value, so setting an equal string raises no event.
                if (DeviceReportedStage != value)
                {
                    m_deviceReportedStage = value;
                    OnDeviceReportedStageChanged(EventArgs.Empty);
                    Log.Add(Severity.Info, s_logSource, "Device stage: {0}", m_deviceReportedStage);
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="DeviceReportedStage"/> property changes.
        /// </summary>
        public event EventHandler DeviceReportedStageChanged;

        /// <summary>
        /// Raises the <see cref="DeviceReportedStageChanged"/> event.
        /// </summary>
        /// <param name="args">
        /// <see cref="EventArgs"/> object that provides the arguments for the event.
        /// </param>
        protected virtual void OnDeviceReportedStageChanged(EventArgs args)
        {
            // The stage event is raised first, then the progress event, so progress listeners may
            // read the new stage.
            DeviceReportedStageChanged?.Invoke(this, args);
            // Also raise the progress event to keep backwards compatibility.
            OnDeviceReportedProgressChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Gets the completion flag of the DSP programming.
        /// </summary>
        public bool IsProgrammingComplete
        {
            get { return m_isProgrammingComplete; }
            protected set
            {
                // Both the event and the log line fire only when the flag actually flips.
                if (m_isProgrammingComplete != value)
                {
                    m_isProgrammingComplete = value;
                    OnIsProgrammingCompleteChanged(EventArgs.Empty);
                    Log.Add(Severity.Info, s_logSource, "Programming complete: {0}", m_isProgrammingComplete);
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="IsProgrammingComplete"/> property changes.
        /// </summary>
        public event EventHandler IsProgrammingCompleteChanged;

        /// <summary>
        /// Raises the <see cref="IsProgrammingCompleteChanged"/> event.
        /// </summary>
        /// <param name="args">
        /// <see cref="EventArgs"/> object that provides the arguments for the event.
        /// </param>
        protected virtual void OnIsProgrammingCompleteChanged(EventArgs args)
        {
            IsProgrammingCompleteChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets a flag indicating whether the CHP supports progress updates.
        /// </summary>
        public bool SupportsProgressUpdates { get; set; }

        /// <summary>
        /// Gets a message summarising the result of the firmware update operation.
        /// </summary>
        public string Summary
        {
            get { return m_summary; }
            protected set
            {
                // Setting the same text again raises no event and adds no log entry.
                if (m_summary != value)
                {
                    m_summary = value;
                    OnSummaryChanged(EventArgs.Empty);
                    Log.Add(Severity.Info, s_logSource, "Summary: {0}", m_summary);
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Summary"/> property changes.
        /// </summary>
        public event EventHandler SummaryChanged;

        /// <summary>
        /// Raises the <see cref="SummaryChanged"/> event.
        /// </summary>
        /// <param name="args">
        /// <see cref="EventArgs"/> object that provides the arguments for the event.
        /// </param>
        protected virtual void OnSummaryChanged(EventArgs args)
        {
            SummaryChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Gets the code package being sent.
        /// </summary>
        public CodePackage.ICodePackage CodePackage { get; }

        /// <summary>
        /// Gets a time-span indicating the maximum amount of time the overall operation can take.
        /// </summary>
        public TimeSpan Timeout { get; }
    }
}
