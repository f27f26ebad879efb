/*
 * Sends one data-set message to every device in a connection list, trying up to three socket
 * connections per device and up to five sends on each connected socket. ExecuteAsync runs the
 * nested retry loops, while Connect and SendMessage each wrap one socket-handler call, log
 * retries, and raise SendException on a terminal result or when the last attempt fails or times
 * out. Subclasses create the socket handler for each connection. Cancellation and device
 * disconnection are checked before every connection and send attempt, and Execute is a blocking
 * wrapper over ExecuteAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet.Send
{
    public abstract class DataSetMessageSendTask : ISendTask
    {
        #region Constructors

        /// <summary>
        /// Empty strings as well as nulls are rejected for both message names; description is not
        /// checked. The list is stored as given, so it is enumerated again on every ExecuteAsync
        /// call.
        /// </summary>
        protected DataSetMessageSendTask(SendPhase sendPhase, string description,
            IEnumerable<DeviceConnectionInfo> connectionsInfo, string messageDisplayName, 
            string loggedMessageName)
        {
            if (connectionsInfo == null)
            {
                throw new ArgumentNullException("connectionsInfo");
            }

            if (String.IsNullOrEmpty(messageDisplayName))
            {
                throw new ArgumentNullException("messageDisplayName");
            }

            if (String.IsNullOrEmpty(loggedMessageName))
            {
                throw new ArgumentNullException("loggedMessageName");
            }

            SendPhase = sendPhase;
            Description = description;

            m_connectionsInfo = connectionsInfo;
            m_messageDisplayName = messageDisplayName;
            m_loggedMessageName = loggedMessageName;
        }

        #endregion Constructors

        #region Properties

        public SendPhase SendPhase { get; private set; }

        public string Description { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Wait blocks the caller and wraps any exception from the async path in an
        /// AggregateException; the bool result is discarded.
        /// </summary>
        public void Execute(CancellationToken cancellationToken,
            DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            if (deviceConnectionStatus == null)
            {
                throw new ArgumentNullException("deviceConnectionStatus");
            }

            ExecuteAsync(deviceConnectionStatus, cancellationToken).Wait();
        }

        public async Task<bool> ExecuteAsync(DeviceConnectionStatus deviceConnectionStatus,
            CancellationToken cancellationToken)
        {
            if (deviceConnectionStatus == null)
            {
                throw new ArgumentNullException("deviceConnectionStatus");
            }

            // Starts true, so an empty connection list yields true; any device left without a sent
            // message turns it false.
            var allSucceeded = true;

            foreach (var connectionInfo in m_connectionsInfo)
            {
                var messageSent = false;

                // Null or empty device names appear as "main device" in logs, but the raw
                // DeviceName is still what is passed to ThrowIfDisconnected and
                // GetMonitoredDevice.
                var deviceDisplayName = !String.IsNullOrEmpty(connectionInfo.DeviceName) ?
                    connectionInfo.DeviceName : s_mainDeviceName;

                Log.Add(Severity.Info, s_logSource,
                    "Requesting {0} for {1}", m_loggedMessageName, deviceDisplayName);

                // Most failures leave this loop through a SendException thrown by Connect or
                // SendMessage, not by leaving messageSent false; a device is counted as failed
                // here when, for example, CreateSocketHandler returns null on all three attempts.
                for (var connectionAttempt = 1; connectionAttempt <= s_maxConnectionAttempts; connectionAttempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    deviceConnectionStatus.ThrowIfDisconnected(connectionInfo.DeviceName);

                    // Each connection attempt gets a fresh handler that is disposed at the end of
                    // the block, so a failed connection is never reused, while all send attempts
                    // share the one connected handler.
                    using (var socketHandler = CreateSocketHandler(connectionInfo))
                    {
                        if (socketHandler == null)
                        {
                            // A null handler uses up a connection attempt without any log entry.
                            continue;
                        }

                        var connectionResult = await Connect(socketHandler,
                            connectionAttempt, cancellationToken, deviceConnectionStatus, connectionInfo.DeviceName);

                        if (connectionResult != SocketHandlerResult.Success)
                        {
                            // A non-success result here is a retryable Failure on attempts 1 and
                            // 2; Terminated, and Failure on attempt 3, throw inside Connect
                            // instead.
                            continue;
                        }

                        for (var sendAttempt = 1; sendAttempt <= s_maxSendAttempts; sendAttempt++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            deviceConnectionStatus.ThrowIfDisconnected(connectionInfo.DeviceName);

                            var sendResult = await SendMessage(socketHandler,
                                sendAttempt, cancellationToken, deviceConnectionStatus, connectionInfo.DeviceName);

                            if (sendResult != SocketHandlerResult.Success)
                            {
                                continue;
                            }

                            messageSent = true;

                            Log.Add(Severity.Info, s_logSource, "{0} succeeded on {1}",
                                m_loggedMessageName, deviceDisplayName);
                            // This leaves only the send loop; the check below is needed to leave
                            // the connection loop too, otherwise the next attempt would open a new
                            // socket and send the message again.
                            break;
                        }
                    }
                    
                    if (messageSent)
                    {
                        break;
                    }
                }

                if (!messageSent)
                {
                    allSucceeded = false;
                }
            }

            return allSucceeded;
        }

        /// <summary>
        /// A timeout on attempt 1 or 2 is logged and returned as Failure so the caller retries; on
        /// attempt 3 it becomes a SendException. Terminated throws on any attempt. For example,
        /// attempt 2 logs "retry 1" before connecting.
        /// </summary>
        private static async Task<SocketHandlerResult> Connect(DataSetMessageSocketHandler socketHandler, int attempt,
            CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, string deviceName)
        {
            if (attempt > 1)
            {
                Log.Add(Severity.Warning, s_logSource,
                    "Connecting socket to {0}, retry {1}", socketHandler.RemoteEndPoint, attempt - 1);
            }

            var result = SocketHandlerResult.Failure;

            try
            {
                // The device's disconnected handle and the ThrowIfDisconnected callback let the
                // handler stop waiting as soon as the device drops, instead of running to its
                // timeout.
                var disconnectedWaitHandle = deviceConnectionStatus.GetMonitoredDevice(deviceName).DisconnectedWaitHandle;
                result = await socketHandler.Connect(cancellationToken, disconnectedWaitHandle, () =>
                    deviceConnectionStatus.ThrowIfDisconnected(deviceName));
            }
            catch (TimeoutException e)
            {
                if (attempt < s_maxConnectionAttempts)
                {
                    Log.Add(Severity.Error, s_logSource,
                        "Failed to connect to {0} (Timeout)", socketHandler.RemoteEndPoint);
                }
                else
                {
                    throw new SendException(Properties.Resources.SendResult_SocketConnectionTimeout,
                        String.Format(CultureInfo.InvariantCulture, "Failed to connect to {0} (Timeout)",
                            socketHandler.RemoteEndPoint), e);
                }
            }

            if (result == SocketHandlerResult.Terminated)
            {
                throw new SendException(Properties.Resources.SendResult_TerminalSocketConnectionFailure,
                    String.Format(CultureInfo.InvariantCulture, "Failed to connect to {0} (terminal socket error)",
                        socketHandler.RemoteEndPoint));
            }

            if (result == SocketHandlerResult.Failure && attempt == s_maxConnectionAttempts)
            {
                throw new SendException(Properties.Resources.SendResult_SocketConnectionFailure,
                    String.Format(CultureInfo.InvariantCulture, "Failed to connect to {0}",
                        socketHandler.RemoteEndPoint));
            }

            return result;
        }

        /// <summary>
        /// Follows the same escalation as Connect but against five send attempts, and it is an
        /// instance method because its messages use this task's display and logged names.
        /// </summary>
        private async Task<SocketHandlerResult> SendMessage(DataSetMessageSocketHandler socketHandler, int attempt,
            CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, string deviceName)
        {
            var result = SocketHandlerResult.Failure;

            try
            {
                var disconnectedWaitHandle = deviceConnectionStatus.GetMonitoredDevice(deviceName).DisconnectedWaitHandle;
                result = await socketHandler.SendMessage(null, cancellationToken, disconnectedWaitHandle, () =>
                    deviceConnectionStatus.ThrowIfDisconnected(deviceName));

                if (attempt > 1)
                {
                    Log.Add(Severity.Info, s_logSource,
                        "Send {0} attempt {1}/{2} succeeded", m_loggedMessageName, attempt, s_maxSendAttempts);
                }
            }
            catch (TimeoutException e)
            {
                if (attempt < s_maxSendAttempts)
                {
                    Log.Add(Severity.Error, s_logSource,
                        "Send {0} attempt {1}/{2} failed (Timeout)", m_loggedMessageName, attempt, s_maxSendAttempts);
                }
                else
                {
                    // The user-facing text is formatted from a resource in the current culture;
                    // the second, diagnostic text uses the invariant culture.
                    throw new SendException(String.Format(CultureInfo.CurrentCulture,
                        Properties.Resources.SendResult_TimeoutSendingMessage, m_messageDisplayName),
                        String.Format(CultureInfo.InvariantCulture, "Timed out sending {0}", m_loggedMessageName), e);
                }
            }

            if (result == SocketHandlerResult.Terminated)
            {
                throw new SendException(String.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.SendResult_TerminalSocketSendFailure,
                    m_messageDisplayName), String.Format(CultureInfo.InvariantCulture,
                    "Terminal failure sending {0}", m_loggedMessageName));
            }

            if (result == SocketHandlerResult.Failure && attempt == s_maxSendAttempts)
            {
                throw new SendException(String.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.SendResult_SocketSendFailure,
                    m_messageDisplayName), String.Format(CultureInfo.InvariantCulture,
                    "Failed to send {0}", m_loggedMessageName));
            }

            return result;
        }

        protected abstract DataSetMessageSocketHandler CreateSocketHandler(DeviceConnectionInfo connectionInfo);

        #endregion Methods

        #region Fields

        private const string s_logSource = "DataSetMessageSendTask";

        private const string s_mainDeviceName = "main device";

        /// <summary>
        /// Counts send attempts on a single connected socket; the fifth failure or timeout throws.
        /// </summary>
        private const int s_maxSendAttempts = 5;

        /// <summary>
        /// Counts socket connections per device; the third failure or timeout throws.
        /// </summary>
        private const int s_maxConnectionAttempts = 3;

        private readonly IEnumerable<DeviceConnectionInfo> m_connectionsInfo;

        private readonly string m_messageDisplayName;

        private readonly string m_loggedMessageName;

        #endregion Fields
    }
}
