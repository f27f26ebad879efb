using System;
using System.Net;
using System.Linq;
using System.Threading;
using DordaVio;
using Qualefen.Chp.Communication.Offload;
using DordaVio.Toolset.Ethernet.Offload.Messages;
using Qualefen.Chp.Communication.Offload.Messages;

namespace DordaVio.Toolset.Ethernet.Offload
{
    /// <summary>
    ///     Transmit any offload jobs over ethernet
    /// </summary>
    internal class OffloadJobQueue : JobQueue
    {
        /// <summary>
        ///     Event that is fired when ethernet is connected to the socket
        /// </summary>
        private readonly AutoResetEvent m_socketConnected = new AutoResetEvent(false);

        /// <summary>
        ///     Event that is fired when the ethernet connection has failed to connect
        /// </summary>
        private readonly AutoResetEvent m_socketConnectFailed = new AutoResetEvent(false);

        /// <summary>
        ///     Event that is fired when the ethenet connection is disconnected
        /// </summary>
        private readonly AutoResetEvent m_socketDisconnected = new AutoResetEvent(false);

        /// <summary>
        ///     Event that is fired when a message is received from the RMCP
        /// </summary>
        private readonly AutoResetEvent m_messageReceivedEvent = new AutoResetEvent(false);

        /// <summary>
        ///     Synchronisation object to synchronise received message
        /// </summary>
        private readonly object m_messageReceivedLock = new object();

        /// <summary>
        ///     Flag indicating if target ECU is little endian
        /// </summary>
        private readonly bool m_isLittleEndian;

        /// <summary>
        ///     The error message to display when the program is trying to quit while doing TCP operation
        /// </summary>
        private const string s_dieEventString = "The program is trying to quit while executing a TCP operation.";

        /// <summary>
        ///     Offload connection
        /// </summary>
        private OffloadSocketHandler m_offloadSocketHandler = null;

        /// <summary>
        ///     The remote end point to connect to
        /// </summary>
        private readonly IPEndPoint m_remoteEndPoint;

        /// <summary>
        ///     The last message received from the target
        /// </summary>
        private OffloadMessage m_messageReceived;

        /// <summary>
        ///     Source of data to be logged to log file
        /// </summary>
        private const string s_source = "OffloadJobQueue";

        /// <summary>
        ///     Initialise a new instance of <see cref="OffloadJobQueue"/> class
        /// </summary>
        /// <param name="name"></param>
        /// <param name="remoteEndpoint"></param>
        /// <param name="isLittleEndian"></param>
        public OffloadJobQueue(string name, IPEndPoint remoteEndpoint, bool isLittleEndian)
            : base(name)
        {
            // The endpoint is checked before Start, so a queue with no endpoint never begins
            // running jobs.
            if(remoteEndpoint == null)
            {
                throw new ArgumentNullException("remoteEndpoint");
            }

            m_remoteEndPoint = remoteEndpoint;

            m_isLittleEndian = isLittleEndian;

            // Start runs last so the worker thread only sees fields that are already set.
            Start();
        }

        /// <summary>
        /// Closes all running threads in the job queue and clean up all pending jobs
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {            
            if (disposing)
            {
                // IsDisposing is set before Stop so the base queue can see that shutdown is in
                // progress while its thread winds down.
                IsDisposing = disposing;

                // Quit any extraction thread gracefully
                this.Stop();

                // This covers a connection still open when the queue is disposed before OnFinished
                // ran. It goes before the events are closed, as its disconnect signals one of them.
                if (m_offloadSocketHandler != null)
                {
                    m_offloadSocketHandler.Dispose();
                }

                // The events are closed only after Stop, so the worker no longer waits on handles
                // that are being closed.
                if (m_socketConnected != null)
                {
                    m_socketConnected.Close();
                }

                if (m_socketConnectFailed != null)
                {
                    m_socketConnectFailed.Close();
                }

                if (m_socketDisconnected != null)
                {
                    m_socketDisconnected.Close();
                }

                if (m_messageReceivedEvent != null)
                {
                    m_messageReceivedEvent.Close();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        ///     (Virtual) Wait for the current wait handle to finish
        /// </summary>
        /// <param name="currentHandle"></param>
        /// <param name="currentJob"></param>
        protected override void Wait(WaitHandle currentHandle, TcpOffloadJob currentJob)
        {
            // The job's cancel handle is appended only when a job exists, so its index is always
            // 4; index 3 is the awaited handle and falls to the default branch. KillThreadEvent
            // sits first because WaitAny returns the lowest index when several handles are
            // signalled, so a quit wins over every socket event.
            int result = WaitHandle.WaitAny(currentJob != null ?
                new WaitHandle[]
                {
                    KillThreadEvent,
                    m_socketDisconnected,
                    m_socketConnectFailed,
                    currentHandle,
                    currentJob.CanceledHandle} :
                new WaitHandle[] 
                { 
                    KillThreadEvent,
                    m_socketDisconnected,
                    m_socketConnectFailed,
                    currentHandle
                }
                );

            switch (result)
            {
                case 0:            // the quit event!                
                    throw new JobCanceledException(s_dieEventString);
                // Reconnecting calls Wait again through TcpConnect, so a link that keeps dropping
                // nests further waits until it connects, fails to connect, is cancelled or the
                // thread is killed.
                case 1:            // the socket is disconnected from the target, try to re-connect the socket
                    TcpDisconnect();
                    TcpConnect(currentJob);
                    return;
                // Jobs are cancelled before the socket is torn down, so no pending job starts
                // against a handler that is being disposed.
                case 2:            // the socket cannot connect, report and disconnect, all pending jobs are cancelled
                    CancelAllJobs();
                    TcpDisconnect();
                    throw new DordaVio.NotConnectedException();
                case 4:            // job is cancelled
                    TcpDisconnect();
                    throw new JobCanceledException();
                default:            // the event
                    return;
            }
        }

        /// <summary>
        ///     Before the job queue process a job, connect the socket (if not done)
        /// </summary>
        /// <param name="job"></param>
        protected override void OnPreRunJob(TcpOffloadJob job)
        {
            // If the ethernet handler is not null, just re-use is
            if (m_offloadSocketHandler == null)
            {
                TcpConnect(job);
            }
        }

        /// <summary>
        ///     After a job was process, check if it requires the secondary job to complete automatically.
        ///     If it does complete automatically, add it to the end of the queue
        /// </summary>
        /// <param name="job"></param>
        protected override void OnPostRunJob(TcpOffloadJob job)
        {
            // The same job object is queued again, so it runs a second time with its secondary
            // step pending.
            if (job is OffloadOutingJob offloadJob)
            {
                if (offloadJob.SecondaryOffloadCompletionPending)
                {
                    // QueueLock is held across the search and the insert so another thread cannot
                    // change the queue between finding the index and using it.
                    lock (QueueLock)
                    {
                        // Remember that the OffloadOutingJob can be the secondary job (process file)
                        // So if there are already a similar job queued, make sure that the secondary job
                        // get queued after ALL similar jobs
                        OffloadOutingJob lastSimilarJob =
                            this.Queue.OfType<OffloadOutingJob>().LastOrDefault(j => j.DecodeJob == offloadJob.DecodeJob);

                        // When no similar job is queued, LastOrDefault gives null, IndexOf returns
                        // -1 and the job goes in at index 0. With similar jobs at indexes 2 and 5,
                        // it goes in at index 6.
                        this.Queue.Insert(
                            this.Queue.IndexOf(lastSimilarJob) + 1,
                            offloadJob);
                    }
                }
            }
        }

        /// <summary>
        ///     After ALL the jobs was processed, disconnect the socket
        /// </summary>
        protected override void OnFinished()
        {
            // This runs once the queue is empty; the next job reconnects in OnPreRunJob.
            TcpDisconnect();
        }

        /// <summary>
        ///     Sends a command to the device and waits for its response
        /// </summary>
        /// <typeparam name="T">The type of the response the command expects</typeparam>
        /// <param name="request">The command to send</param>
        /// <param name="currentJob">The job running the command; cancelling it ends the wait</param>
        /// <returns>The response of the device</returns>
        /// <exception cref="InvalidOperationException">The device answered with another kind of response (e.g. a rejection)</exception>
        internal T RunCommand<T>(OffloadMessage request, TcpOffloadJob currentJob) where T : OffloadMessage
        {
            lock (m_messageReceivedLock)
            {
                m_messageReceived = null;
                m_messageReceivedEvent.Reset();
            }

            m_offloadSocketHandler.SendMessage(request);
            Wait(m_messageReceivedEvent, currentJob);

            OffloadMessage response;
            lock (m_messageReceivedLock)
            {
                response = m_messageReceived;
            }

            T result = response as T;
            if (response != null && result == null)
            {
                throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Unexpected response '{0}' to '{1}'", response.GetType().Name, request.GetType().Name));
            }

            return result;
        }

        #region TCP Operations

        /// <summary>
        ///     Connect to the ECU
        /// </summary>
        /// <param name="currentJob"></param>
        private void TcpConnect(TcpOffloadJob currentJob)
        {
            // Create a new ECU instance after disconnected it
            m_offloadSocketHandler =
                new OffloadSocketHandler(m_isLittleEndian);

            // Handlers are attached before Connect so a Connected or ConnectFailed raised at once
            // is not missed.
            m_offloadSocketHandler.Connected += new EventHandler(m_offloadSocketHandler_Connected);
            m_offloadSocketHandler.ConnectFailed += new EventHandler(m_offloadSocketHandler_ConnectFailed);
            m_offloadSocketHandler.Disconnected += new EventHandler(m_offloadSocketHandler_Disconnected);

            m_offloadSocketHandler.MessageReceived += new EventHandler<MessageReceivedEventArgs>(m_offloadSocketHandler_MessageReceived);
            m_offloadSocketHandler.FileProgressChanged += new EventHandler(m_offloadSocketHandler_FileProgressChanged);

            // Connect to the ECU
            m_offloadSocketHandler.Connect(m_remoteEndPoint);

            // The wait blocks until Connected, and ConnectFailed, a drop, a cancel or a quit end
            // it by throwing or reconnecting.
            Wait(m_socketConnected, currentJob);
        }

        /// <summary>
        ///     Disconnect the job queue
        /// </summary>
        private void TcpDisconnect()
        {
            if (m_offloadSocketHandler != null)
            {
                // Discard the connection object
                m_offloadSocketHandler.Connected -= new EventHandler(m_offloadSocketHandler_Connected);
                m_offloadSocketHandler.ConnectFailed -= new EventHandler(m_offloadSocketHandler_ConnectFailed);
                m_offloadSocketHandler.Disconnected -= new EventHandler(m_offloadSocketHandler_Disconnected);

                m_offloadSocketHandler.MessageReceived -= new EventHandler<MessageReceivedEventArgs>(m_offloadSocketHandler_MessageReceived);
                m_offloadSocketHandler.FileProgressChanged -= new EventHandler(m_offloadSocketHandler_FileProgressChanged);

                m_offloadSocketHandler.Dispose();
                // Clearing the field makes the next OnPreRunJob connect again, and makes a second
                // TcpDisconnect do nothing.
                m_offloadSocketHandler = null;
            }
        }
        
        /// <summary>
        ///     Event handler from the ethernet handler when a message was received
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_offloadSocketHandler_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // The lock keeps the stored message and the event signal together, so a reader woken
            // by the event sees the message that set it.
            lock (m_messageReceivedLock)
            {
                m_messageReceived = e.Message;
                m_messageReceivedEvent.Set();
            }
        }

        /// <summary>
        ///     Event handler from the ethernet handler when file progress was updated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void m_offloadSocketHandler_FileProgressChanged(object sender, EventArgs e)
        {
            // The handler can be raised on the socket's thread while m_currentJob changes, and the
            // null check stops progress from being reported when no job is running.
            if (m_currentJob != null)
            {
                m_currentJob.UpdateFileProgress(m_offloadSocketHandler.FileProgress);
            }
        }

        /// <summary>
        ///     Event handler from the ethernet handler when socket was connected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_offloadSocketHandler_Connected(object sender, EventArgs e)
        {
            m_socketConnected.Set();
        }

        /// <summary>
        ///     Event handler from the ethernet handler when the process failed to connect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_offloadSocketHandler_ConnectFailed(object sender, EventArgs e)
        {
            m_socketConnectFailed.Set();
        }

        /// <summary>
        ///     Event handler from the ethernet handler when disconnected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_offloadSocketHandler_Disconnected(object sender, EventArgs e)
        {
            m_socketDisconnected.Set();
        }

        #endregion
    }
}
