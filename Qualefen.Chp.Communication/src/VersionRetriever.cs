namespace Qualefen.Chp.Communication
{
    using System;
    using System.Net;
    using System.Threading;
    using System.Windows.Threading;
    using Qualefen.Chp.Communication.OSMessages;
    using DordaVio.Diagnostics;

    /// <summary>
    /// Attempts to retrieve version information from a
    /// CHP device.
    /// </summary>
    public sealed class VersionRetriever : IDisposable
    {
        private const string s_logSource = "VersionRetriever";

        /// <summary>
        /// Captured at construction, so the retriever must be created on the UI thread; failure
        /// handling is marshalled back to this dispatcher.
        /// </summary>
        private readonly Dispatcher m_dispatcher =
            Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Names the device from which versions will be retrieved (in the log)
        /// </summary>
        private readonly object m_deviceKey;

        /// <summary>
        /// The callback to invoke when we have retrieved versions
        /// from the target device.
        /// </summary>
        private readonly Action<RetrievedVersionEventArgs>
            m_onRetrievedVersionCallback;

        /// <summary>
        /// Our endpoint
        /// </summary>
        private readonly IPEndPoint m_endPoint;

        /// <summary>
        /// Our UDP handler for contacting other devices
        /// </summary>
        private OSUtilitySocketHandler m_utilitySocketHandler;

        /// <summary>
        /// True if we are active, meaning we are waiting for a response
        /// of some kind.
        /// </summary>
        private bool m_isActive;

        /// <summary>
        /// True if we are disposed.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// The number of retries remaining when we receive "device busy"
        /// message.
        /// </summary>
        private int m_retriesRemaining;

        /// <summary>
        /// The retry timer to keep an eye on things.
        /// </summary>
        private Timer m_retryTimer;

        /// <summary>
        /// Lock for the retry timer
        /// </summary>
        private readonly object m_retryTimerLock = new object();

        /// <summary>
        /// The port to retrieve versions on
        /// </summary>
        private const int s_port = 49222;

        /// <summary>
        /// Initialises a new instance of the 
        /// <see cref="VersionRetriever"/> class.
        /// </summary>
        /// <param name="utilitySocketHandler">The device's utility socket handler.</param>
        /// <param name="deviceEndPoint">The device's OS endpoint; versions are asked on its address.</param>
        /// <param name="deviceKey">Names the device in the log.</param>
        /// <param name="onRetrievedVersionCallback">
        /// Method to call when we have retrieved the versions.
        /// </param>
        /// <param name="retryIfBusy">
        /// True if we should retry if device returns "busy".
        /// </param>
        public VersionRetriever(OSUtilitySocketHandler utilitySocketHandler,
            IPEndPoint deviceEndPoint,
            object deviceKey,
            Action<RetrievedVersionEventArgs>
                onRetrievedVersionCallback,
            bool retryIfBusy)
        {
            if (utilitySocketHandler == null)
            {
                throw new ArgumentNullException("utilitySocketHandler");
            }

            if (deviceEndPoint == null)
            {
                throw new ArgumentNullException("deviceEndPoint");
            }

            if (onRetrievedVersionCallback == null)
            {
                throw new ArgumentNullException(
                    "onRetrievedVersionCallback");
            }

            this.m_deviceKey = deviceKey;
            this.m_onRetrievedVersionCallback = onRetrievedVersionCallback;
            this.m_isActive = true;

            // Ten retries allow up to eleven requests in all, with at least 0.5 s between them,
            // which is about 5 s of waiting on a busy device.
            this.m_retriesRemaining = retryIfBusy ? 10 : 0;

            this.m_utilitySocketHandler = utilitySocketHandler;

            // Subscribed before the request is sent so that an early reply is not missed.
            this.m_utilitySocketHandler.MessageReceived +=
                this.m_utilitySocketHandler_MessageReceived;

            this.m_endPoint = new IPEndPoint(
                deviceEndPoint.Address,
                s_port);
            
            // The failure callback may arrive on another thread, so OnRetrieveVersionsFailed
            // re-posts itself to the dispatcher when needed.
            this.m_utilitySocketHandler.SendMessage(
                new GetVersionRequestMessage(),
                this.m_endPoint,
                this.OnRetrieveVersionsFailed);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="isDisposing">
        /// Indicates whether or not we are actively disposing.
        /// </param>
        private void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Free managed resources.
                if (this.m_utilitySocketHandler != null)
                {
                    // The handler belongs to the device and may outlive this object, so it is only
                    // unsubscribed here and is not disposed.
                    this.m_utilitySocketHandler.MessageReceived -=
                        this.m_utilitySocketHandler_MessageReceived;

                    // Clearing the reference makes a pending retry timer skip its send.
                    this.m_utilitySocketHandler = null;
                }

                // This takes the same lock used to create and re-arm the timer, so disposal does
                // not race with those changes.
                lock (this.m_retryTimerLock)
                {
                    if (this.m_retryTimer != null)
                    {
                        this.m_retryTimer.Dispose();
                        this.m_retryTimer = null;
                    }
                }
            }

            // This is set on both dispose paths, and it suppresses any later failure or result
            // callbacks.
            this.m_isDisposed = true;
        }

        /// <summary>
        /// Called when [message received].
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">
        /// The <see cref="OSUtilityMessageReceivedEventArgs"/> 
        /// instance containing the event data.
        /// </param>
        private void m_utilitySocketHandler_MessageReceived(
            object sender, 
            OSUtilityMessageReceivedEventArgs e)
        {
            // Once a result has been delivered this is false, and any further replies or
            // acknowledgements are ignored.
            if (this.m_isActive)
            {
                GetVersionResponseMessage versions =
                    e.Message as GetVersionResponseMessage;

                if (versions != null)
                {
                    this.OnRetrievedVersions(versions);
                }
                else
                {
                    AcknowledgementMessage acknowledgement =
                        e.Message as AcknowledgementMessage;

                    // Acknowledgements for other request types are ignored and do not end the
                    // retrieval.
                    if (acknowledgement != null &&
                        (acknowledgement.RequestedOperation ==
                        UtilityMessageId.GetVersionRequest))
                    {
                        AcknowledgementMessageWithString ackWithString =
                            acknowledgement
                                as AcknowledgementMessageWithString;

                        if (ackWithString != null)
                        {
                            Log.Add(
                                Severity.Error,
                                s_logSource,
                                "Version request failed for '{0}'. " +
                                "'{1}' ({2})",
                                this.m_deviceKey,
                                ackWithString.ErrorString,
                                ackWithString.ErrorCode);
                        }
                        else
                        {
                            Log.Add(
                                Severity.Error,
                                s_logSource,
                                "Version request failed for '{0}'. " +
                                "Error code ({1})",
                                this.m_deviceKey,
                                acknowledgement.ErrorCode);
                        }

                        // Only a busy device is retried. Any other error, or a busy reply when no
                        // retries are left, completes with a null result.
                        if (acknowledgement.ErrorCode ==
                            OSError.DeviceBusy &&
                            this.m_retriesRemaining > 0)
                        {
                            lock (this.m_retryTimerLock)
                            {
                                if (this.m_retryTimer != null)
                                {
                                    // The timer is one-shot because its period is infinite, so it
                                    // is re-armed for another half-second delay rather than
                                    // replaced.
                                    this.m_retryTimer.Change(
                                        TimeSpan.FromSeconds(0.5),
                                        Timeout.InfiniteTimeSpan);
                                }
                                else
                                {
                                    this.m_retryTimer = new Timer(
                                        (o) =>
                                        {
                                            // This runs on a thread-pool thread and may fire after
                                            // Dispose has cleared the handler, so no request is
                                            // sent then.
                                            OSUtilitySocketHandler handler = this.m_utilitySocketHandler;
                                            if (handler != null)
                                            {
                                                handler.SendMessage(
                                                    new GetVersionRequestMessage(),
                                                    this.m_endPoint,
                                                    this.OnRetrieveVersionsFailed);
                                            }
                                        },
                                        null,
                                        TimeSpan.FromSeconds(0.5),
                                        Timeout.InfiniteTimeSpan);
                                }
                            }

                            // The count goes down once per busy reply. With an initial value of 0,
                            // the retry branch is never taken.
                            this.m_retriesRemaining--;
                        }
                        else
                        {
                            this.OnRetrieveVersionsFailed();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when we have failed to retrieve version information.
        /// </summary>
        private void OnRetrieveVersionsFailed()
        {
            if (!this.m_isDisposed)
            {
                if (this.m_dispatcher.CheckAccess())
                {
                    // Checked again on the UI thread because a response may have completed the
                    // retrieval while this call was being marshalled. This stops a late failure
                    // from raising a second callback.
                    if (this.m_isActive)
                    {
                        Log.Add(
                            Severity.Warning,
                            s_logSource,
                            "Timeout waiting for version information " +
                            "response from '{0}'",
                            this.m_deviceKey);

                        // A null response tells the caller that no versions were retrieved.
                        this.OnRetrievedVersions(null);
                    }
                }
                else
                {
                    this.m_dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new Action(this.OnRetrieveVersionsFailed));
                }
            }
        }

        private void OnRetrievedVersions(GetVersionResponseMessage response)
        {
            // Cleared before the callback runs so that messages arriving during or after it are
            // ignored.
            this.m_isActive = false;

            // After disposal the caller is never called back, even though the retrieval is marked
            // complete.
            if (!this.m_isDisposed)
            {
                this.m_onRetrievedVersionCallback(
                    new RetrievedVersionEventArgs(response));
            }
        }
    }
}
