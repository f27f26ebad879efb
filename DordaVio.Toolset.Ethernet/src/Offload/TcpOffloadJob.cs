using System;
using System.Threading;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.Offload
{
    /// <summary>
    /// Provides the base implementation for all offload jobs that communicate via a TCP socket.
    /// </summary>
    public abstract class TcpOffloadJob : IDisposable
    {
        /// <summary>
        /// Signals whether the job has been canceled.
        /// </summary>
        private ManualResetEvent m_jobCancelled = new ManualResetEvent(false);

        /// <summary>
        /// Signals whether a job has been ended in an abort or complete state.
        /// </summary>
        private bool m_jobAbortedOrCompleted;

        /// <summary>
        /// Provides a thread safe lock object for the job events.
        /// </summary>
        private readonly object m_eventsLock = new object();

        /// <summary>
        /// Raised when the job has successfully completed.
        /// </summary>
        private event EventHandler m_completed;

        /// <summary>
        /// Raised when the job aborts before completed.
        /// </summary>
        private event EventHandler m_aborted;

        /// <summary>
        /// Raised when the progress of the job has changed.
        /// </summary>
        private event EventHandler<EventArgs> m_progressChanged;

        /// <summary>
        /// Raised when the progress message of the job has changed.
        /// </summary>
        private event EventHandler<EventArgs> m_progressMessageChanged;

        /// <summary>
        /// The progress of the offload job.
        /// </summary>
        private int m_progress;

        /// <summary>
        /// The progress message.
        /// </summary>
        private string m_progressMessage;

        /// <summary>
        /// The current file being offloaded.
        /// </summary>
        private string m_currentFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpOffloadJob"/> class.
        /// </summary>
        protected TcpOffloadJob()
        {
            // Every job starts out marked to dispose itself after it has run. A caller must clear
            // this flag to keep the job alive afterwards.
            DisposeAfterRun = true;
        }

        #region IDisposable Implementation

        /// <summary>
        /// Releases all resources used by this <see cref="TcpOffloadJob"/> class.
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) cancels before closing the handle, so disposing an unfinished job
            // raises Aborted once.
            Dispose(true);
            // The finalizer only calls Dispose(false), which does nothing, so finalization can be
            // skipped once cleanup has run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="TcpOffloadJob"/> class.
        /// </summary>
        ~TcpOffloadJob()
        {
            // With disposing false, neither the handle nor the event handlers are touched from the
            // finalizer thread.
            Dispose(false);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // This must come before closing the handle. Cancel skips its work when the handle
                // is null, and would call WaitOne on a closed handle if it were closed but not yet
                // nulled.
                Cancel();
                
                if (m_jobCancelled != null)
                {
                    m_jobCancelled.Close();
                    // Nulling the handle makes a second Dispose, and any later Cancel, do nothing.
                    m_jobCancelled = null;
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when the job has successfully completed.
        /// </summary>
        public event EventHandler Completed
        {
            // Subscriptions change under the same lock the On methods use to copy the delegate, so
            // adding from another thread cannot race with raising.
            add
            {
                lock (m_eventsLock)
                {
                    m_completed += value;
                }
            }
            remove
            {
                lock (m_eventsLock)
                {
                    m_completed -= value;
                }
            }
        }

        /// <summary>
        /// Raised when the job aborts before completed.
        /// </summary>
        public event EventHandler Aborted
        {
            add
            {
                lock (m_eventsLock)
                {
                    m_aborted += value;
                }
            }
            remove
            {
                lock (m_eventsLock)
                {
                    m_aborted -= value;
                }
            }
        }

        /// <summary>
        /// Raised when the progress of the job has changed. Not all jobs will report progress.
        /// </summary>
        public event EventHandler<EventArgs> ProgressChanged
        {
            add
            {
                lock (m_eventsLock)
                {
                    m_progressChanged += value;
                }
            }
            remove
            {
                lock (m_eventsLock)
                {
                    m_progressChanged -= value;
                }
            }
        }

        /// <summary>
        /// Raised when the progress message of the job has changed.
        /// </summary>
        public event EventHandler<EventArgs> ProgressMessageChanged
        {
            add
            {
                lock (m_eventsLock)
                {
                    m_progressMessageChanged += value;
                }
            }
            remove
            {
                lock (m_eventsLock)
                {
                    m_progressMessageChanged -= value;
                }
            }
        }

        /// <summary>
        /// Called when the job has completed successfully.
        /// </summary>
        /// <param name="e">The event arguments for the event.</param>
        protected virtual void OnCompleted(EventArgs e)
        {
            // The flag is set before handlers run, so a Cancel from a handler or a later Dispose
            // will not also raise Aborted.
            m_jobAbortedOrCompleted = true;

            var handler = default(EventHandler);

            lock (m_eventsLock)
            {
                // The delegate is copied under the lock and invoked outside it. A handler can
                // therefore subscribe or unsubscribe without blocking, and the null check applies
                // to the copy that is invoked.
                handler = m_completed;
            }

            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Called when the job has aborted.
        /// </summary>
        /// <param name="e">The event arguments for the event.</param>
        protected virtual void OnAborted(EventArgs e)
        {
            // Setting this flag here also stops a later Cancel from raising Aborted a second time.
            m_jobAbortedOrCompleted = true;

            var handler = default(EventHandler);

            lock (m_eventsLock)
            {
                handler = m_aborted;
            }

            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Called when the progress of the job has changed.
        /// </summary>
        protected virtual void OnProgressChanged()
        {
            var handler = default(EventHandler<EventArgs>);

            lock (m_eventsLock)
            {
                handler = m_progressChanged;
            }

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Called when the progress message of the job has changed.
        /// </summary>
        protected virtual void OnProgressMessageChanged()
        {
            var handler = default(EventHandler<EventArgs>);

            lock (m_eventsLock)
            {
                handler = m_progressMessageChanged;
            }

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        /// <summary>
        /// Runs the job.
        /// </summary>
        protected abstract void Run();

        /// <summary>
        /// Wraps the <see cref="Run" /> method with exception handling.
        /// </summary>
        internal void InternalRun()
        {
            //If the Parent queue has not been assigned, do not allow the job to run
            if (ParentQueue == null)
            {
                // This throw happens outside the try below. It reaches the caller directly, is not
                // stored in Exception and does not cancel the job.
                throw new JobCanceledException("The parent queue was not set, cannot run the job.");
            }

            // Only cancellation and lost-connection exceptions are turned into a cancel. Any other
            // exception from Run propagates to the caller.
            try
            {
                Run();
            }
            catch (JobCanceledException jex)
            {
                // The exception is stored before Cancel so Aborted handlers can read it.
                Exception = jex;
                Cancel();
            }
            catch (NotConnectedException cex)
            {
                Exception = cex;
                Cancel();
            }
        }

        /// <summary>
        /// Updates the file progress labels.
        /// </summary>
        /// <param name="percentage">The percentage of file transfer completed so far.</param>
        internal void UpdateFileProgress(int percentage)
        {
            // Nothing is reported while no file is set. CurrentFile and percentage are passed
            // unchecked as format arguments 0 and 1.
            if (String.IsNullOrEmpty(CurrentFile) == false)
            {
                //Setting the progress message automatically notifies the UI
                ProgressMessage = String.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_OffloadingNamePercentage, CurrentFile, percentage);
            }
        }

        /// <summary>
        /// Requests a cancellation of the job.
        /// </summary>
        public void Cancel()
        {
            // Aborted is raised only if the job has not ended, the handle still exists and the
            // handle is not already set. A repeat call therefore does nothing.
            if (!m_jobAbortedOrCompleted && m_jobCancelled != null && m_jobCancelled.WaitOne(0) == false)
            {
                // The handle is set before Aborted is raised, so handlers and anything waiting on
                // CanceledHandle already see the job as canceled.
                m_jobCancelled.Set();

                OnAborted(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets a value determining whether this job has been canceled.
        /// </summary>
        /// <value><c>true</c> if the job has been cancelled; otherwise, <c>false</c>.</value>
        public bool Canceled
        {
            // A zero timeout polls the handle without blocking.
            get { return m_jobCancelled.WaitOne(0, false); }
        }

        /// <summary>
        /// Gets a <see cref="ManualResetEvent"/> that is raised when this job has been canceled.
        /// </summary>
        /// <value>The manual reset event.</value>
        public ManualResetEvent CanceledHandle
        {
            // The handle is never reset here, so once set it stays signalled. It can be waited on
            // alongside other wait handles.
            get { return m_jobCancelled; }
        }

        /// <summary>
        /// Gets the result of this job once it has been completed.
        /// </summary>
        /// <value>The result of the job.</value>
        public object Result { get; protected set; }

        /// <summary>
        /// Gets or sets the <see cref="JobQueue"/> that this job currently resides in.
        /// </summary>
        /// <value>The job queue.</value>
        internal JobQueue ParentQueue { get; set; }

        /// <summary>
        /// Gets the exception that caused the job to stop execution.
        /// </summary>
        /// <value>The exception.</value>
        public Exception Exception { get; internal set; }
        
        /// <summary>
        /// Gets the progress of the job.
        /// </summary>
        /// <value>The progress of the job.</value>
        public int Progress
        {
            get
            {
                return m_progress;
            }
            protected set
            {
                // The event fires only on an actual change. No range is enforced on the value.
                if (value != m_progress)
                {
                    m_progress = value;
                    OnProgressChanged();
                }
            }
        }

        /// <summary>
        /// Gets the progress message.
        /// </summary>
        /// <value>The progress message.</value>
        public string ProgressMessage
        {
            get
            {
                return m_progressMessage;
            }
            protected set
            {
                // Strings are compared by value. Null and empty count as different, so switching
                // between them raises the event.
                if (value != m_progressMessage)
                {
                    m_progressMessage = value;
                    OnProgressMessageChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the current file being processed/offloaded.
        /// </summary>
        /// <value>The current file.</value>
        internal string CurrentFile
        {
            get
            {
                return m_currentFile;
            }
            set
            {
                // The name is stored before ProgressMessage is set, so handlers reading
                // CurrentFile see the new value. A non-empty name blanks the message until
                // UpdateFileProgress reports a percentage.
                m_currentFile = value;

                //Clearing the file name, update the progress message. Setting the value causing a notification and triggers the offload status update
                ProgressMessage = String.IsNullOrEmpty(value) ? String.Format(CultureInfo.CurrentCulture, OffloadResources.Progress_OffloadingName, OffloadResources.Filestamps) : String.Empty;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the offload job disposes itself after it 
        /// has been ran.
        /// </summary>
        /// <value><c>true</c> if [dispose after run]; otherwise, <c>false</c>.</value>
        internal bool DisposeAfterRun { get; set; }
    }
}
