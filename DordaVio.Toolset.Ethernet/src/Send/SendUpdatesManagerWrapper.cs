using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.Send
{
    /// <summary>
    /// A wrapper around the SendUpdatesManager, This allows us to run all the operations inside AppDomains which we can abort.
    /// </summary>
    internal class SendUpdatesManagerWrapper : MarshalByRefObject, ISendManager, IMarshalByRefObject

    {
        /// <summary>
        /// The send manager to use
        /// </summary>
        private ISendManager m_sendManager;

        /// <summary>
        /// The task which is going to start upoading.
        /// </summary>
        private Task m_sendTask;

        /// <summary>
        /// The token source used to cancel operations 
        /// </summary>
        private CancellationTokenSource m_tokenSource = new CancellationTokenSource();

        /// <summary>
        /// Our callback
        /// </summary>
        private readonly ISendManagerCallback m_callback;

        /// <summary>
        /// The Send progress window
        /// </summary>
        private readonly SendProgress m_sendProgress;

        /// <summary>
        /// Our log source
        /// </summary>
        private const string s_logSource = "SendUpdatesManagerWrapper";

        public SendUpdatesManagerWrapper(ISendManagerCallback callback, IDevice device, IPEndPoint endPoint, SendProgress sendProgress)
        {
            m_callback = callback;
            m_sendProgress = sendProgress;

            // Always create the Send task, Send will then be able to be called later with a connecteds state.
            m_sendTask = new Task(() =>
            {
                // LongRunning gives a dedicated thread, so naming it does not rename a pool thread
                // that is reused later.
                Thread.CurrentThread.Name = "Send Updates Thread";

                // Created on the send thread, so Abort and the change notifications below do
                // nothing until the task body reaches this line.
                m_sendManager = new SendUpdatesManager(callback, device, endPoint, m_tokenSource.Token);
                m_sendManager.Send();
            }, m_tokenSource.Token, TaskCreationOptions.LongRunning);


            m_sendProgress.CancelRequest += m_sendProgress_CancelRequest;
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }


        private void Dispose(bool disposing)
        {
            if (disposing)
            {

                if (m_sendProgress != null)
                {
                    // Unsubscribe first, so a late cancel request cannot reach the token source
                    // after it is disposed below.
                    m_sendProgress.CancelRequest -= m_sendProgress_CancelRequest;

                }

                if (m_sendTask != null)
                {
                    // Task.Dispose throws unless the task has completed. The completion that leads
                    // here is posted to the dispatcher before the send delegate has returned, so a
                    // task still running is left to the collector.
                    if (m_sendTask.IsCompleted)
                    {
                        m_sendTask.Dispose();
                    }
                    m_sendTask = null;

                }

                if (m_sendManager != null)
                {
                    m_sendManager.Dispose();
                    m_sendManager = null;
                }


                if (m_tokenSource != null)
                {
                    m_tokenSource.Dispose();
                    m_tokenSource = null;
                }
            }
        }



        void m_sendProgress_CancelRequest(object sender, EventArgs e)
        {
            // The token source is null after Dispose.
            if (m_tokenSource != null)
            {
                if (!m_tokenSource.IsCancellationRequested)
                {
                    m_tokenSource.Cancel();
                }
            }
        }

        #region ISendManager Members

        /// <summary>
        /// Exposes the remoting lease so callers in another AppDomain can manage this proxy's
        /// lifetime.
        /// </summary>
        System.Runtime.Remoting.Lifetime.ILease IMarshalByRefObject.GetLifetimeServiceAsILease()
        {
            return (System.Runtime.Remoting.Lifetime.ILease)this.GetLifetimeService();
        }

        void ISendManager.Send()
        {
            // A Task can be started only once, so a second Send throws InvalidOperationException.
            m_sendTask.Start();

            // A task that ran to completion gets no report here. Only a faulted or canceled task
            // is reported.
            m_sendTask.ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    string errorMessage = null;

                    if (task.Exception != null)
                    {
                        errorMessage = ExtractErrorMessage(task.Exception);
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            Log.Add(Severity.Error, s_logSource, errorMessage);
                        }
                        else
                        {
                            Log.Add(s_logSource, task.Exception);
                        }
                    }

                    // Done is reported before OnError. If no message was found, errorMessage stays
                    // null and OnError gets null.
                    m_callback.OnProgressChanged(SendPhase.PostSend, null, Resources.SendSummary_SendFailed, null);
                    m_callback.OnError(errorMessage);
                }
                else if (task.IsCanceled)
                {
                    Log.Add(Severity.Error, s_logSource, Resources.SendResult_SendCanceled);
                    m_callback.OnProgressChanged(SendPhase.PostSend, (double?)null, Resources.SendResult_SendCanceled, null);
                    m_callback.OnError(Resources.SendResult_SendCanceled);
                }
            });
        }


        void ISendManager.Abort(string errorMessage)
        {
            if (m_sendManager != null)
            {
                m_sendManager.Abort(errorMessage);
            }
        }

        /// <summary>
        /// Extract an error message from the aggregate exception passed in
        /// </summary>
        /// <param name="aggregateException"></param>
        /// <returns></returns>
        private static string ExtractErrorMessage(AggregateException aggregateException)
        {
            string errorMessage = null;

            if (aggregateException != null)
            {
                //Look for a specific exception here
                SendException sendException = aggregateException.InnerExceptions.FirstOrDefault(ex => ex is SendException) as SendException;

                if (sendException != null)
                {
                    errorMessage = sendException.LocalizedMessage;
                }
                else
                {
                    //check for cancelation
                    if (aggregateException.InnerExceptions.FirstOrDefault(ex => ex is OperationCanceledException) != null)
                    {
                        errorMessage = Resources.SendResult_SendCanceled;
                    }
                    else
                    {
                        //Search InnerExceptions until we find a string 
                        foreach (Exception exception in aggregateException.InnerExceptions)
                        {
                            // Inner exceptions that are not AggregateException become null here
                            // and give no message.
                            errorMessage = ExtractErrorMessage(exception as AggregateException);
                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return errorMessage;
        }

        #endregion

        #region ISendManager Members 


        /// <summary>
        /// Called by the Send Manager
        /// </summary>
        void ISendManager.OnConnectionStateChanged(string ancillaryName, bool isConnected)
        {
            if (m_sendManager != null)
            {
                m_sendManager.OnConnectionStateChanged(ancillaryName, isConnected);
            }
        }

        /// <summary>
        /// Called by the Send Manager
        /// </summary>
        void ISendManager.OnSetupIdentifierChanged(Guid guid)
        {
            if (m_sendManager != null)
            {
                m_sendManager.OnSetupIdentifierChanged(guid);
            }
        }


        #endregion
    }
}
