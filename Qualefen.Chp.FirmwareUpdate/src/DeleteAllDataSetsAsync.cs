/*
 * Asks a device to delete all of its data sets, or only the dynamic ones, and reports whether the
 * request was sent. ExecuteAsync runs two nested retry loops: up to three connection attempts,
 * each with a newly created and disposed socket handler, and within a successful connection up to
 * five send attempts. Before every attempt it checks for cancellation and whether the device has
 * disconnected. Connect and SendMessage pass ordinary failures back so the caller can retry, but
 * raise SendException for terminal failures and for timeouts or socket failures on the final
 * attempt, so exhausted retries surface as exceptions.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using DordaVio.Diagnostics;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets;

namespace Qualefen.Chp.FirmwareUpdate
{
    internal class DeleteAllDataSetsAsync
    {
        private readonly ConnectionInfo m_connectionInfo;
        private readonly string m_messageDisplayName;
        private readonly string m_loggedMessageName;

        /// <summary>
        /// Chooses between deleting only dynamic data sets and deleting all of them; it is set by
        /// the public constructor after the chained constructor runs, and read when each socket
        /// handler is created.
        /// </summary>
        private bool m_dynamic;

        private const string s_logSource = "DeleteAllDataSetsAsync";

        /// <summary>
        /// Passed to every socket handler created for this request.
        /// </summary>
        private static readonly TimeSpan s_deleteDataSetsRetryTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Limits for the nested retry loops: up to 3 connections, and up to 5 sends within each
        /// connection.
        /// </summary>
        private const int s_maxSendAttempts = 5;
        private const int s_maxConnectionAttempts = 3;

        /// <summary>
        /// Picks the localized display name and the English log name for the chosen variant, then
        /// lets the private constructor validate them.
        /// </summary>
        public DeleteAllDataSetsAsync(ConnectionInfo connectionInfo, bool dynamic) 
        : this(connectionInfo, ((dynamic) ? Properties.Resources.DisplayName_DeleteAllDynamicDatasetsMessage : Properties.Resources.DisplayName_DeleteAllDatasetsMessage), 
                                ((dynamic) ? "Delete All Dynamic DataSets" : "Delete All DataSets"))
        {
            m_dynamic = dynamic;
        }

        private DeleteAllDataSetsAsync(ConnectionInfo connectionInfo, string messageDisplayName, string loggedMessageName)
        {
          if (connectionInfo == null)
          {
            throw new ArgumentNullException("connectionInfo");
          }
          if (string.IsNullOrEmpty(messageDisplayName))
          {
            throw new ArgumentNullException("messageDisplayName");
          }
          if (string.IsNullOrEmpty(loggedMessageName))
          {
            throw new ArgumentNullException("loggedMessageName");
          }

          m_connectionInfo = connectionInfo;
          m_messageDisplayName = messageDisplayName;
          m_loggedMessageName = loggedMessageName;
        }

        public async Task<bool> ExecuteAsync(DeviceStatus deviceConnectionStatus, CancellationToken cancellationToken)
        {
            if (deviceConnectionStatus == null)
            {
                throw new ArgumentNullException("deviceConnectionStatus");
            }

            bool success = false;
            
            Log.Add(Severity.Info, s_logSource, "Requesting {0}", m_loggedMessageName);

            // Each connection attempt checks cancellation and device disconnection first, so a
            // cancelled request or a lost device stops the retries with an exception instead of a
            // false result.
            for (var connectionAttempt = 1; (connectionAttempt <= s_maxConnectionAttempts); ++connectionAttempt)
            {
                cancellationToken.ThrowIfCancellationRequested();
                deviceConnectionStatus.ThrowIfDisconnected(m_connectionInfo.DeviceName);

                // A fresh handler is created for each connection attempt and disposed at the end
                // of the using block, before any retry connects again.
                using (var socketHandler = CreateSocketHandler(m_connectionInfo))
                {
                    if (socketHandler != null)
                    {
                        var connectionResult = await Connect(socketHandler, connectionAttempt, cancellationToken, deviceConnectionStatus, m_connectionInfo.DeviceName);

                        // A non-success result from Connect on an early attempt falls through to
                        // the next connection attempt; on the last attempt Connect throws instead.
                        if (connectionResult == SocketHandlerResult.Success)
                        {
                            // Sends are retried on the same connected handler; a socket failure or
                            // timeout on the fifth send makes SendMessage throw.
                            for (var sendAttempt = 1; (sendAttempt <= s_maxSendAttempts); ++sendAttempt)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                deviceConnectionStatus.ThrowIfDisconnected(m_connectionInfo.DeviceName);

                                var sendResult = await SendMessage(socketHandler, sendAttempt, cancellationToken, deviceConnectionStatus, m_connectionInfo.DeviceName);

                                if (sendResult == SocketHandlerResult.Success)
                                {
                                    success = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Ends the outer loop once a send has succeeded, so no further connection is
                // opened.
                if (success)
                {
                    break;
                }
            }

            return success;
        }

        private DataSetMessageSocketHandler CreateSocketHandler(ConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }

            return new DeleteAllDataSetsSocketHandler(connectionInfo.Address, s_deleteDataSetsRetryTimeout, connectionInfo.IsLittleEndian, m_dynamic);
        }

        /// <summary>
        /// Returns the handler's result so the caller can decide whether to retry, but turns three
        /// cases into SendException: a timeout on the final attempt, a terminal failure on any
        /// attempt, and a plain socket failure on the final attempt.
        /// </summary>
        private static async Task<SocketHandlerResult> Connect(DataSetMessageSocketHandler socketHandler, int attempt, CancellationToken cancellationToken, DeviceStatus deviceConnectionStatus, string deviceName)
        {
            if (attempt > 1)
            {
                // The retry count shown is the attempt number minus one, so attempt 2 logs retry
                // 1.
                Log.Add(Severity.Warning, s_logSource, "Connecting socket to {0}, retry {1}", socketHandler.RemoteEndPoint, attempt - 1);
            }

            var socketResult = SocketHandlerResult.SocketFailure;
            try
            {
                socketResult = await socketHandler.Connect(cancellationToken, deviceConnectionStatus.DisconnectedWaitHandle, 
                        () => deviceConnectionStatus.ThrowIfDisconnected(deviceName));
            }
            catch (TimeoutException timeoutException)
            {
                if (attempt >= s_maxConnectionAttempts)
                {
                    throw new SendException(Qualefen.Chp.FirmwareUpdate.Properties.Resources.SendResult_SocketConnectionTimeout,
                     string.Format(CultureInfo.InvariantCulture, "Failed to connect to {0} (Timeout)", socketHandler.RemoteEndPoint),
                     timeoutException);
                }
                else
                {
                    // On an earlier attempt a timeout is only logged, and socketResult keeps its
                    // initial SocketFailure value so the caller retries.
                    Log.Add(Severity.Critical, s_logSource, "Failed to connect to {0} (Timeout)", socketHandler.RemoteEndPoint);
                }
            }

            // A terminal failure is not retried, whatever the attempt number.
            if (socketResult == SocketHandlerResult.TerminalFailure)
            {
                throw new SendException(Properties.Resources.SendResult_TerminalSocketConnectionFailure,
                    string.Format(CultureInfo.InvariantCulture, "Failed to connect to {0} (terminal socket error)", socketHandler.RemoteEndPoint));
            }

            if ((socketResult == SocketHandlerResult.SocketFailure) && (attempt >= s_maxConnectionAttempts))
            {
                throw new SendException(Properties.Resources.SendResult_SocketConnectionFailure,
                    string.Format(CultureInfo.InvariantCulture, "Failed to connect to {0}", socketHandler.RemoteEndPoint));
            }

            return socketResult;
        }

        /// <summary>
        /// Applies the same result-to-exception rules as Connect, counted against the five send
        /// attempts, with user messages built from the localized display name.
        /// </summary>
        private async Task<SocketHandlerResult> SendMessage(DataSetMessageSocketHandler socketHandler, int attempt, CancellationToken cancellationToken, DeviceStatus deviceConnectionStatus, string deviceName)
        {
            var socketResult = SocketHandlerResult.SocketFailure;

            try
            { 
                // No message object is supplied here; the handler was created with the dynamic
                // flag in CreateSocketHandler.
                socketResult = await socketHandler.SendMessage(null, cancellationToken, deviceConnectionStatus.DisconnectedWaitHandle,
                        () => deviceConnectionStatus.ThrowIfDisconnected(deviceName));
  
                if (attempt > 1)
                {
                    Log.Add(Severity.Info, s_logSource, "Send {0} attempt {1}/{2} succeeded", m_loggedMessageName, attempt, s_maxSendAttempts);
                }
            }
            catch (TimeoutException timeoutException)
            {
                // A timeout on send attempt 5 ends the whole operation; earlier timeouts are
                // logged and return SocketFailure so the send loop tries again.
                if (attempt >= s_maxSendAttempts)
                {
                    throw new SendException(
                        string.Format(CultureInfo.CurrentCulture, Properties.Resources.SendResult_TimeoutSendingMessage, m_messageDisplayName),
                        string.Format(CultureInfo.InvariantCulture, "Timed out sending {0}", m_loggedMessageName),
                        timeoutException);
                }
                else
                {
                    Log.Add(Severity.Critical, s_logSource, "Send {0} attempt {1}/{2} failed (Timeout)", m_loggedMessageName, attempt, s_maxSendAttempts);
                }
            }

            if (socketResult == SocketHandlerResult.TerminalFailure)
            {
                throw new SendException(
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.SendResult_TerminalSocketSendFailure, m_messageDisplayName),
                    string.Format(CultureInfo.InvariantCulture, "Terminal failure sending {0}", m_loggedMessageName));
            }

            if ((socketResult == SocketHandlerResult.SocketFailure) && (attempt >= s_maxSendAttempts))
            {
                throw new SendException(
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.SendResult_SocketSendFailure, m_messageDisplayName),
                    string.Format(CultureInfo.InvariantCulture, "Failed to send {0}", m_loggedMessageName));
            }

            return socketResult;
        }
    }
}
