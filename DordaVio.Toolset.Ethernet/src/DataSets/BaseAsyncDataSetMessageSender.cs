/*
 * Sends a sequence of data set messages to one device endpoint over a socket, with nested retries:
 * each message gets up to maxConnectAttempts connections, and each connection up to
 * maxSendAttempts sends. A connection that succeeds stays open and is reused for the following
 * messages until a message exhausts its send attempts on it. Cancellation and device disconnection
 * are checked before each connect and each send, and the device's disconnect wait handle and throw
 * callback are passed down to the socket handler. Failures on the final attempt, and any terminal
 * socket error, surface as SendException; derived classes react to each successful send through
 * OnSent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.DataSets
{
    public abstract class BaseAsyncDataSetMessageSender
    {
        private readonly string m_deviceName;
        private readonly bool m_isLittleEndian;
        private readonly IPEndPoint m_remoteEndPoint;
        /// <summary>
        /// Enumerated afresh on every Send call, so a lazily built sequence produces new messages
        /// each time.
        /// </summary>
        private readonly IEnumerable<DataSetMessage> m_messages;
        private readonly string m_logSource;
        private readonly string m_logDescription;

        /// <summary>
        /// logSource and logDescription must be non-empty; deviceName must be non-null but may be
        /// empty, and it names the device to DeviceConnectionStatus.
        /// </summary>
        protected BaseAsyncDataSetMessageSender(string logSource, string logDescription, string deviceName, IPEndPoint remoteEndPoint, IEnumerable<DataSetMessage> messages, bool isLittleEndian)
        {
            if (string.IsNullOrEmpty(logSource))
            {
                throw new ArgumentNullException(nameof(logSource));
            }

            if (string.IsNullOrEmpty(logDescription))
            {
                throw new ArgumentNullException(nameof(logDescription));
            }

            if (deviceName == null)
            {
                throw new ArgumentNullException(nameof(deviceName));
            }

            if (remoteEndPoint == null)
            {
                throw new ArgumentNullException(nameof(remoteEndPoint));
            }

            if (messages == null)
            {
                throw new ArgumentNullException(nameof(messages));
            }

            m_logSource                 = logSource;
            m_logDescription            = logDescription;
            m_deviceName                = deviceName;
            m_isLittleEndian            = isLittleEndian;
            // With deviceName "Dev1", a source of "AsyncDataSetSwapper" becomes
            // "AsyncDataSetSwapper (Dev1)"; without a name the source is used unchanged.
            if (!string.IsNullOrEmpty(deviceName))
            {
                m_logSource += " (" + deviceName + ")";
            }
            m_remoteEndPoint            = remoteEndPoint;
            m_messages                  = messages;
        }

        /// <summary>
        /// One send per connection, up to maxAttempts connections, and no socket timeout
        /// (InfiniteTimeSpan).
        /// </summary>
        public async Task Send(int maxAttempts, IProgress<int> progressBytesSent, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
        {
            await Send(1, maxAttempts, System.Threading.Timeout.InfiniteTimeSpan, progressBytesSent, cancellationToken, deviceConnectionStatus);
        }

        /// <summary>
        /// Sends every message in order; an exception from any attempt stops the run, skipping the
        /// remaining messages and the final success or failure entry, while the finally block still
        /// disposes the socket.
        /// </summary>
        public async Task Send(int maxSendAttempts, int maxConnectAttempts, TimeSpan timeout, IProgress<int> progressBytesSent, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
        {
            if (progressBytesSent == null)
            {
                throw new ArgumentNullException(nameof(progressBytesSent));
            }

            if (deviceConnectionStatus == null)
            {
                throw new ArgumentNullException(nameof(deviceConnectionStatus));
            }

            AddLogEntry(Severity.Info, m_logDescription);

            // result holds the outcome of the most recent connect or send and decides the final
            // log entry. With no messages no socket is opened, result stays Failed, and the
            // failure entry is logged.
            AsyncDataSetSocketHandler socketHandler = null;
            SocketHandlerResult result = SocketHandlerResult.Failed;
            // Carried across messages: when it is still true at the start of a message, that
            // message's first connection attempt skips connecting.
            bool isConnected = false;

            try
            {
                foreach (DataSetMessage message in m_messages)
                {
                    bool messageSent = false;

                    // connectionAttempt restarts at 1 for each message, so every message gets its
                    // own full connection budget.
                    for (int connectionAttempt = 1; connectionAttempt <= maxConnectAttempts; ++connectionAttempt)
                    {
                        if (!isConnected)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            deviceConnectionStatus.ThrowIfDisconnected(m_deviceName);

                            // The previous handler is disposed before a new one is created, so at
                            // most one socket is held; a handler is never reconnected after a
                            // failure.
                            socketHandler?.Dispose();
                            isConnected = false;

                            socketHandler = new AsyncDataSetSocketHandler(m_remoteEndPoint, timeout, m_isLittleEndian);
                            result = await Connect(socketHandler, connectionAttempt, maxConnectAttempts, cancellationToken, deviceConnectionStatus);

                            if (result == SocketHandlerResult.Succeeded)
                            {
                                // Reaching a later attempt means an earlier connect or send
                                // failed, hence the restart entry.
                                if (connectionAttempt > 1)
                                {
                                    AddLogEntry(Severity.Info, "Restarting connection for send of {0}", message.Description);
                                }

                                isConnected = true;
                            }
                        }

                        if (isConnected)
                        {
                            for (int sendAttempt = 1; sendAttempt <= maxSendAttempts; sendAttempt++)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                deviceConnectionStatus.ThrowIfDisconnected(m_deviceName);

                                AddLogEntry(Severity.Info, "{0} attempt {1}/{2}", message.Description, sendAttempt, maxSendAttempts);
                                // The attempt number is counted across all connections for this
                                // message so OnSend can tell the final try. With 2 send and 3
                                // connect attempts, the second send on the second connection is
                                // attempt (2-1)*2+2 = 4 of 6; only attempt 6 throws on a plain
                                // failure.
                                result = await OnSend(socketHandler, message, (connectionAttempt - 1) * maxSendAttempts + sendAttempt, maxSendAttempts * maxConnectAttempts, progressBytesSent, cancellationToken, deviceConnectionStatus);

                                if (result == SocketHandlerResult.Succeeded)
                                {
                                    messageSent = true;
                                    // OnSent runs only after a confirmed send and before the next
                                    // message starts, so derived-class side effects follow send
                                    // order.
                                    OnSent(message);
                                    break;
                                }
                            }

                            // After every send on this connection fails, the socket is treated as
                            // unusable and the next connection attempt replaces it.
                            if (!messageSent)
                            {
                                isConnected = false;
                            }
                        }

                        if (messageSent)
                        {
                            break;
                        }
                    }
                }
            }
            finally
            {
                // Runs on success, failure and exception alike, releasing the last handler;
                // handlers from earlier attempts were disposed when they were replaced.
                socketHandler?.Dispose();
            }

            if (result == SocketHandlerResult.Succeeded)
            {
                AddLogEntry(Severity.Info, m_logDescription + " succeeded");
            }
            else
            {
                AddLogEntry(Severity.Error, m_logDescription + " failed");
            }
        }

        /// <summary>
        /// Called once per message right after it is sent; the base implementation does nothing.
        /// </summary>
        protected virtual void OnSent(DataSetMessage message)
        {
        }

        /// <summary>
        /// Connects a fresh handler, returning Failed for a timeout or failure that still has
        /// attempts left and throwing SendException otherwise; retry entries are Verbose, failures
        /// Error.
        /// </summary>
        private async Task<SocketHandlerResult> Connect(AsyncDataSetSocketHandler socketHandler, int attempt, int maxAttempts, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
        {
            if (attempt > 1)
            {
                Log.Add(Severity.Verbose, m_logSource, "Connecting socket to {0}, retry {1}", socketHandler.RemoteEndPoint, attempt - 1);
            }

            SocketHandlerResult result = SocketHandlerResult.Failed;

            try
            {
                // The device's disconnect wait handle and the ThrowIfDisconnected callback are
                // handed over so the handler can observe device disconnection during the connect.
                WaitHandle disconnect = deviceConnectionStatus.GetMonitoredDevice(m_deviceName).DisconnectedWaitHandle;
                result = await socketHandler.Connect(cancellationToken, disconnect, () => deviceConnectionStatus.ThrowIfDisconnected(m_deviceName));
                LogConnectResult(result, socketHandler, attempt, maxAttempts);
            }
            catch (TimeoutException tex)
            {
                // A timeout on a non-final attempt skips LogConnectResult and returns the initial
                // Failed, so the caller moves on to the next attempt.
                if (attempt < maxAttempts)
                {
                    Log.Add(Severity.Error, m_logSource, "Failed to connect to {0} (timed out)", socketHandler.RemoteEndPoint);
                }
                else
                {
                    throw new SendException(Resources.SendResult_SocketConnectionTimeout, string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "Failed to connect to {0} (timed out)", socketHandler.RemoteEndPoint), tex);
                }
            }

            return result;
        }

        /// <summary>
        /// Succeeded only logs when it came on a retry; Failed logs while attempts remain and
        /// throws on the last; SocketError is terminal and throws on any attempt; any other value
        /// throws UnexpectedEnumValueException.
        /// </summary>
        private void LogConnectResult(SocketHandlerResult result, AsyncDataSetSocketHandler socketHandler, int attempt, int maxAttempts)
        {
            switch (result)
            {
                case SocketHandlerResult.Succeeded:
                    if (attempt > 1)
                    {
                        Log.Add(Severity.Verbose, m_logSource, "Connected to socket {0}, on retry {1}", socketHandler.RemoteEndPoint, attempt - 1);
                    }
                    break;

                case SocketHandlerResult.Failed:
                    if (attempt < maxAttempts)
                    {
                        Log.Add(Severity.Error, m_logSource, "Failed to connect to {0}", socketHandler.RemoteEndPoint);
                    }
                    else
                    {
                        throw new SendException(Resources.SendResult_SocketConnectionFailure, string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "Failed to connect to {0}", socketHandler.RemoteEndPoint));
                    }
                    break;

                case SocketHandlerResult.SocketError:
                    throw new SendException(Resources.SendResult_TerminalSocketConnectionFailure, string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "Failed to connect to {0} (terminal socket error)", socketHandler.RemoteEndPoint));

                default:
                    throw new DordaVio.UnexpectedEnumValueException(nameof(result), (int)result, typeof(SocketHandlerResult));
            }
        }

        /// <summary>
        /// Same shape as Connect for one send: attempt and maxAttempts are counted across all
        /// connections, so only the final overall try throws for a timeout or a plain failure.
        /// </summary>
        private async Task<SocketHandlerResult> OnSend(AsyncDataSetSocketHandler socketHandler, DataSetMessage message, int attempt, int maxAttempts, IProgress<int> progressBytes, CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
        {
            SocketHandlerResult result = SocketHandlerResult.Failed;

            try
            {
                WaitHandle disconnect = deviceConnectionStatus.GetMonitoredDevice(m_deviceName).DisconnectedWaitHandle;
                result = await socketHandler.SendMessage(message, progressBytes, cancellationToken, disconnect, () => deviceConnectionStatus.ThrowIfDisconnected(m_deviceName));
                LogResult(result, message.Description, attempt, maxAttempts);
            }
            catch (TimeoutException tex)
            {
                if (attempt < maxAttempts)
                {
                    AddLogEntry(Severity.Error, "{0} attempt {1}/{2} failed (timed out)", message.Description, attempt, maxAttempts);
                }
                else
                {
                    throw new SendException(Resources.SendResult_SocketSendDatasetTimeout, message.Description + " failed (timed out)", tex);
                }
            }

            return result;
        }

        /// <summary>
        /// Prefixes every entry with the remote endpoint. logText always goes through string.Format
        /// with the invariant culture, even without args, so braces in it, including in log or
        /// message descriptions joined into it, must be valid format syntax.
        /// </summary>
        protected void AddLogEntry(Severity severity, string logText, params object[] args)
        {
            Log.Add(severity, m_logSource, "{0}: {1}", m_remoteEndPoint, string.Format(global::System.Globalization.CultureInfo.InvariantCulture, logText, args));
        }

        /// <summary>
        /// Mirrors LogConnectResult for sends: success logs at Info, Failed logs at Error until the
        /// final attempt throws, and SocketError throws at once.
        /// </summary>
        private void LogResult(SocketHandlerResult result, string description, int attempt, int maxAttempts)
        {
            switch (result)
            {
                case SocketHandlerResult.Succeeded:
                    AddLogEntry(Severity.Info, description + " succeeded");
                    break;

                case SocketHandlerResult.Failed:
                    if (attempt < maxAttempts)
                    {
                        AddLogEntry(Severity.Error, "{0} attempt {1}/{2} failed", description, attempt, maxAttempts);
                    }
                    else
                    {
                        throw new SendException(Resources.SendResult_SocketSendDataSetFailure, description + " failed");
                    }
                    break;

                case SocketHandlerResult.SocketError:
                    throw new SendException(Resources.SendResult_TerminalSocketSendDataSetFailure, description + " failed (terminal socket error)");

                default:
                    throw new DordaVio.UnexpectedEnumValueException(nameof(result), (int)result, typeof(SocketHandlerResult));
            }
        }
    }
}
