using System;
using System.Collections.Generic;
using System.Threading;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.Offload
{
    /// <summary>
    /// Runs <see cref="TcpOffloadJob"/>s one after the other, in the order they were added, on a
    /// thread of its own. A derived queue says how to wait for what a job waits on
    /// (<see cref="Wait"/>) and may prepare and finish each job, and the queue once it is empty.
    /// </summary>
    internal abstract class JobQueue : IDisposable
    {
        private readonly string m_name;
        private readonly ManualResetEvent m_killThreadEvent = new ManualResetEvent(false);
        private readonly AutoResetEvent m_jobAddedEvent = new AutoResetEvent(false);
        private Thread m_thread;
        private bool m_isDisposed;

        /// <summary>
        /// The job being run, or <c>null</c> between jobs.
        /// </summary>
        protected volatile TcpOffloadJob m_currentJob;

        /// <summary>
        /// Initialises a new instance of the <see cref="JobQueue"/> class; <see cref="Start"/> starts it.
        /// </summary>
        /// <param name="name">The name of the queue (and of its thread).</param>
        protected JobQueue(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// Gets the object to lock while reading or changing <see cref="Queue"/>.
        /// </summary>
        protected object QueueLock { get; } = new object();

        /// <summary>
        /// Gets the jobs waiting to run, the next first.
        /// </summary>
        protected List<TcpOffloadJob> Queue { get; } = new List<TcpOffloadJob>();

        /// <summary>
        /// Gets a handle that is set when the queue is stopping; waits of a job end with it.
        /// </summary>
        protected WaitHandle KillThreadEvent
        {
            get { return m_killThreadEvent; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the queue is being disposed.
        /// </summary>
        protected bool IsDisposing { get; set; }

        /// <summary>
        /// Adds a job to the end of the queue.
        /// </summary>
        public void AddJob(TcpOffloadJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException(nameof(job));
            }

            AddJobs(new[] { job });
        }

        /// <summary>
        /// Adds jobs to the end of the queue, in their order.
        /// </summary>
        public void AddJobs(IEnumerable<TcpOffloadJob> jobs)
        {
            if (jobs == null)
            {
                throw new ArgumentNullException(nameof(jobs));
            }

            lock (QueueLock)
            {
                foreach (TcpOffloadJob job in jobs)
                {
                    job.ParentQueue = this;
                    Queue.Add(job);
                }
            }

            m_jobAddedEvent.Set();
        }

        /// <summary>
        /// Starts the thread that runs the jobs.
        /// </summary>
        protected void Start()
        {
            m_thread = new Thread(Run) { IsBackground = true, Name = m_name };
            // The jobs make data access objects (the decode's PdsFileCreator), which need an STA thread.
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
        }

        /// <summary>
        /// Stops the thread (the job being run ends at its next wait) and cancels the jobs still waiting.
        /// </summary>
        protected void Stop()
        {
            m_killThreadEvent.Set();
            if (m_thread != null && m_thread != Thread.CurrentThread)
            {
                m_thread.Join();
            }
            m_thread = null;
            CancelAllJobs();
        }

        /// <summary>
        /// Cancels every job waiting in the queue and empties it.
        /// </summary>
        protected void CancelAllJobs()
        {
            List<TcpOffloadJob> jobs;
            lock (QueueLock)
            {
                jobs = new List<TcpOffloadJob>(Queue);
                Queue.Clear();
            }

            foreach (TcpOffloadJob job in jobs)
            {
                job.Cancel();
            }
        }

        /// <summary>
        /// Waits for <paramref name="currentHandle"/>; throws <see cref="JobCanceledException"/>
        /// when the queue stops or <paramref name="currentJob"/> is canceled first.
        /// </summary>
        protected abstract void Wait(WaitHandle currentHandle, TcpOffloadJob currentJob);

        /// <summary>
        /// Called on the queue's thread before a job runs.
        /// </summary>
        protected virtual void OnPreRunJob(TcpOffloadJob job)
        {
        }

        /// <summary>
        /// Called on the queue's thread after a job has run.
        /// </summary>
        protected virtual void OnPostRunJob(TcpOffloadJob job)
        {
        }

        /// <summary>
        /// Called on the queue's thread when the queue has run empty.
        /// </summary>
        protected virtual void OnFinished()
        {
        }

        private void Run()
        {
            bool hasRunJobs = false;
            while (!m_killThreadEvent.WaitOne(0))
            {
                TcpOffloadJob job = null;
                lock (QueueLock)
                {
                    if (Queue.Count > 0)
                    {
                        job = Queue[0];
                        Queue.RemoveAt(0);
                    }
                }

                if (job == null)
                {
                    if (hasRunJobs)
                    {
                        hasRunJobs = false;
                        OnFinished();
                    }

                    WaitHandle.WaitAny(new WaitHandle[] { m_killThreadEvent, m_jobAddedEvent });
                    continue;
                }

                hasRunJobs = true;
                if (!job.Canceled)
                {
                    RunJob(job);
                }
                else if (job.DisposeAfterRun)
                {
                    job.Dispose();
                }
            }
        }

        private void RunJob(TcpOffloadJob job)
        {
            m_currentJob = job;
            try
            {
                OnPreRunJob(job);
                job.InternalRun();
                OnPostRunJob(job);
            }
            catch (Exception ex) when (ex is JobCanceledException || ex is NotConnectedException)
            {
                Log.Add(Severity.Info, m_name, "Job canceled: {0}", ex.Message);
                job.Exception = ex;
                job.Cancel();
            }
            finally
            {
                m_currentJob = null;
                if (job.DisposeAfterRun)
                {
                    job.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the queue and releases its handles.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !m_isDisposed)
            {
                m_isDisposed = true;
                Stop();
                m_killThreadEvent.Close();
                m_jobAddedEvent.Close();
            }
        }
    }
}
