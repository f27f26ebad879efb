using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Telemetry.Service.Messages;

namespace DordaVio.Toolset.Telemetry.Service
{
  #region Classes

  /// <summary>
  /// Represents a Telemetry service connection
  /// </summary>
  public abstract class TelemetryConnection : IDisposable, IFixedHeaderTcpMessagingConnectionCallback<TelemetryMessage>, ITcpConnectionCallback
  {
    #region Constructors

    /// <summary>
    /// Creates a new <see cref="TelemetryConnection"/> instance
    /// </summary>
    /// <param name="pcPrivateDataSetCache">The cache for remote PCPrivate data sets</param>
    /// <param name="logSource">The source to use when logging information</param>
    /// <param name="telemetryService">The telemetry service associated with this connection</param>
    /// <param name="isFirstConnectionAttempt">True if this is the first telemetry service connection attempt</param>
    /// <exception cref="ArgumentNullException"><paramref name="pcPrivateDataSetCache"/> is null.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="logSource"/> is null.</exception>
    protected TelemetryConnection(PCPrivateDataSetCache pcPrivateDataSetCache, string logSource, TelemetryService? telemetryService, bool isFirstConnectionAttempt)
    {
      if (pcPrivateDataSetCache is null)
      {
        throw new ArgumentNullException(nameof(pcPrivateDataSetCache));
      }
      else if (string.IsNullOrEmpty(logSource))
      {
        // An empty log source is rejected as well, with ArgumentNullException.
        throw new ArgumentNullException(nameof(logSource));
      }

      m_pcPrivateDataSetCache = pcPrivateDataSetCache;
      m_logSource = logSource;
      m_telemetryService = telemetryService;
      if (m_telemetryService is not null)
      {
        // This subscription is detached in Dispose. Without that the service would keep a
        // reference to this connection and keep invoking the handler after disposal.
        m_telemetryService.DevicePropertiesMappingsChanged += m_telemetryService_DevicePropertiesMappingsChanged;
      }

      // The handler receives this object as its callback, so the fields it may use are assigned
      // before it is created. s_timeout is passed as 100 milliseconds.
      m_messagingHandler = new(this, logSource, (int)s_timeout.TotalMilliseconds, TelemetryMessage.FixedHeaderSize, isFirstConnectionAttempt);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets whether or not the connection is established
    /// </summary>
    public bool IsConnected => Interlocked.CompareExchange(ref m_isConnected, s_false, s_false) == s_true;

    /// <summary>
    /// Gets the telemetry service associated with this connection
    /// </summary>
    protected TelemetryService? TelemetryService => m_telemetryService;

    /// <summary>
    /// Gets the protocol version agreed with the remote side
    /// </summary>
    protected uint ActiveProtocolVersion { get; private set; }

    /// <summary>
    /// Gets the cache for PCPrivate data sets
    /// </summary>
    protected PCPrivateDataSetCache PCPrivateCache => m_pcPrivateDataSetCache;

    #endregion

    #region Methods

    /// <summary>
    /// Disposes the <see cref="TelemetryConnection"/> object
    /// </summary>
    public void Dispose()
    {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the <see cref="TelemetryConnection"/> object
    /// </summary>
    /// <param name="disposing">True if called from <see cref="Dispose()"/>; otherwise, false.</param>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (m_telemetryService is not null)
        {
          m_telemetryService.DevicePropertiesMappingsChanged -= m_telemetryService_DevicePropertiesMappingsChanged;
          m_telemetryService = null;
        }

        // The decode cache client is removed before Disconnect releases the handler. A key change
        // arriving during teardown then cannot reach QueueMessage, which throws once the handler
        // is null.
        if (m_telemetryKeysChangedAction is not null)
        {
          TelemetryDecodeCache.RemoveClient(m_telemetryKeysChangedAction);
        }

        // This runs before the callbacks are cleared, so subscribers still receive OnDisconnected
        // or OnConnectionFailed during disposal.
        Disconnect();

        if (m_telemetryKeysChangedAction is not null)
        {
          m_telemetryKeysChangedAction = null;
        }

        lock (m_callbackLock)
        {
          m_callbacks.Clear();
        }

        // The ping check timer is stopped last. Until then PingCheck can still fire and call
        // OnDisconnected, which by now finds no callbacks.
        if (m_pingCheckTimer is not null)
        {
          m_pingCheckTimer.Dispose();
          m_pingCheckTimer = null;
        }
      }
    }

    /// <summary>
    /// Connects to the <see cref="TelemetryService"/>
    /// </summary>
    /// <param name="server">The server to connect to</param>
    /// <exception cref="InvalidOperationException">The handler has already been cleaned up</exception>
    protected void Connect(IPEndPoint server)
    {
      if (m_messagingHandler is null)
      {
        throw new InvalidOperationException("The handler has already been cleaned up");
      }

      m_messagingHandler.Connect(server);
    }

    /// <summary>
    /// Accepts a <see cref="TelemetryService"/> connection
    /// </summary>
    /// <param name="listeningSocket">Listening socket to use to accept the connection</param>
    /// <exception cref="InvalidOperationException">The handler has already been cleaned up</exception>
    protected void Accept(ListeningSocket listeningSocket)
    {
      if (m_messagingHandler is null)
      {
        throw new InvalidOperationException("The handler has already been cleaned up");
      }

      m_messagingHandler.Accept(listeningSocket);
    }

    /// <summary>
    /// Subscribes to <see cref="ITelemetryConnectionCallback"/> callbacks
    /// </summary>
    /// <param name="callback">The callback interface to subscribe</param>
    public void Subscribe(ITelemetryConnectionCallback callback)
    {
      lock (m_callbackLock)
      {
        // Duplicates are not checked. A callback added twice is notified twice, and each
        // Unsubscribe removes one entry.
        m_callbacks.Add(callback);
      }
    }

    /// <summary>
    /// Unsubscribes to <see cref="ITelemetryConnectionCallback"/> callbacks
    /// </summary>
    /// <param name="callback">The callback interface to unsubscribe</param>
    public void Unsubscribe(ITelemetryConnectionCallback callback)
    {
      lock (m_callbackLock)
      {
        m_callbacks.Remove(callback);
      }
    }

    /// <summary>
    /// Gets an enumerable of the <see cref="ITelemetryConnectionCallback"/> callbacks
    /// </summary>
    /// <returns>An enumerable of the <see cref="ITelemetryConnectionCallback"/> callbacks</returns>
    private IEnumerable<ITelemetryConnectionCallback> GetCallbacks()
    {
      lock (m_callbackLock)
      {
        // A copy is returned so callbacks run outside the lock and may Subscribe or Unsubscribe
        // while being notified without invalidating the enumeration.
        return new List<ITelemetryConnectionCallback>(m_callbacks);
      }
    }

    /// <summary>
    /// Disconnects from the remote connection
    /// </summary>
    protected void Disconnect()
    {
      if (m_messagingHandler is not null)
      {
        m_messagingHandler.Dispose();
        // Once this is null, Connect, Accept and QueueMessage throw InvalidOperationException, so
        // an instance cannot be reconnected after Disconnect.
        m_messagingHandler = null;
      }

      // This is raised even if the handler was already released, so each further call arrives with
      // the connected flag already cleared.
      OnDisconnected();
    }

    /// <summary>
    /// Handles a connection being established.
    /// </summary>
    protected virtual void OnConnected()
    {
      // Mark that we're connected
      Interlocked.Exchange(ref m_isConnected, s_true);

      // The flag is set before callbacks run so they already see IsConnected as true. This runs
      // again each time a later ProtocolInformation message matches.
      foreach (var callback in GetCallbacks())
      {
        callback.OnConnected(this);
      }
    }

    /// <summary>
    /// Handles an existing connection ceasing.
    /// </summary>
    protected virtual void OnDisconnected()
    {
      // Try and mark that we're disconnected
      var wasConnected = Interlocked.Exchange(ref m_isConnected, s_false) == s_true;

      // Clear any outstanding messages
      if (m_messagingHandler is not null)
      {
        // When reached through Disconnect the handler is already null. The queue is therefore
        // cleared only for socket, ping and protocol disconnects.
        m_messagingHandler.ClearMessageQueue();
      }

      // Exchange returns the previous value, so when disconnects run concurrently only the one
      // that saw s_true reports OnDisconnected. Every other call reports OnConnectionFailed,
      // including one made before any connection and a repeated Disconnect.
      if (wasConnected)
      {
        foreach (var callback in GetCallbacks())
        {
          callback.OnDisconnected(this);
        }
      }
      else
      {
        foreach (var callback in GetCallbacks())
        {
          callback.OnConnectionFailed(this);
        }
      }
    }

    /// <summary>
    /// Handles a connection failing.
    /// </summary>
    protected virtual void OnConnectionFailed()
    {
      foreach (var callback in GetCallbacks())
      {
        callback.OnConnectionFailed(this);
      }
    }

    /// <summary>
    /// Handles the service indicating a mismatch between their and our protocol identifier
    /// </summary>
    protected virtual void OnProtocolMismatch()
    {
      foreach (var callback in GetCallbacks())
      {
        callback.OnProtocolMismatch(this);
      }
    }

    /// <summary>
    /// Handles the service indicating a mismatch between their and our protocol versions
    /// </summary>
    protected virtual void OnProtocolVersionMismatch()
    {
      foreach (var callback in GetCallbacks())
      {
        callback.OnProtocolVersionMismatch(this);
      }
    }

    /// <summary>
    /// Checks whether pings from the remote side have ceased
    /// </summary>
    /// <param name="state">Unused</param>
    private void PingCheck(object? state)
    {
      // Check for an excessive period between ping messages
      if (m_pingHandlingEnabled && m_lastReceivedPingMessageTime.HasValue && (DateTime.Now - m_lastReceivedPingMessageTime.Value >= PingMessage.PingTimeout))
      {
        // Report that the connection is to be terminated
        AddLogEntry(Severity.Information, "Pings ceased");
        m_lastReceivedPingMessageTime = null;

        // Disconnect
        OnDisconnected();
      }
    }

    /// <inheritdoc cref="ITcpConnectionCallback.OnSocketConnected"/>
    void ITcpConnectionCallback.OnSocketConnected()
    {
      // Start with a message explaining what we are
      SendProtocolInformation();
    }

    /// <inheritdoc cref="ITcpConnectionCallback.OnSocketConnectFailed"/>
    void ITcpConnectionCallback.OnSocketConnectFailed()
    {
      OnConnectionFailed();
    }

    /// <inheritdoc cref="ITcpConnectionCallback.OnSocketDisconnected"/>
    void ITcpConnectionCallback.OnSocketDisconnected()
    {
      OnDisconnected();
    }

    /// <inheritdoc cref="ITcpConnectionCallback.OnSocketTimeout"/>
    void ITcpConnectionCallback.OnSocketTimeout()
    {
      // Pings are queued only from here, so ping sending depends on the handler reporting socket
      // timeouts.
      SendPingIfRequired();
    }

    /// <inheritdoc cref="IFixedHeaderTcpMessagingConnectionCallback{T}.SerializeMessage(ByteWriter, T)"/>
    void IFixedHeaderTcpMessagingConnectionCallback<TelemetryMessage>.SerializeMessage(ByteWriter writer, TelemetryMessage message)
    {
      if (writer is null)
      {
        throw new ArgumentNullException(nameof(writer));
      }
      else if (message is null)
      {
        throw new ArgumentNullException(nameof(message));
      }

      // Notify user
      if (message.MessageType != TelemetryMessageType.Ping)
      {
        // Record what we are doing
        AddLogEntry(Severity.Debug, "Sending '{0}'", message.GetType().Name);
      }

      // Send message
      message.Encode(writer);
    }

    /// <inheritdoc cref="IFixedHeaderTcpMessagingConnectionCallback{T}.GetPayloadSize(ByteReader)"/>
    int IFixedHeaderTcpMessagingConnectionCallback<TelemetryMessage>.GetPayloadSize(ByteReader reader)
    {
      // Only the payload length is needed to frame the read; the message type from the header is
      // discarded here.
      return TelemetryMessage.DecodeHeader(reader, out _);
    }

    /// <inheritdoc cref="IFixedHeaderTcpMessagingConnectionCallback{T}.DeserializeMessage(ByteReader)"/>
    /// <exception cref="ArgumentNullException"><paramref name="reader"/> is null</exception>
    TelemetryMessage IFixedHeaderTcpMessagingConnectionCallback<TelemetryMessage>.DeserializeMessage(ByteReader reader)
    {
      if (reader is null)
      {
        throw new ArgumentNullException(nameof(reader));
      }
      else
      {
        // Until protocol information is matched, IsConnected is false and ActiveProtocolVersion is
        // 0, and both are handed to the decoder.
        return TelemetryMessage.Decode(reader, IsConnected, ActiveProtocolVersion);
      }
    }

    /// <inheritdoc cref="IFixedHeaderTcpMessagingConnectionCallback{T}.ProcessIncomingMessage(T)"/>
    void IFixedHeaderTcpMessagingConnectionCallback<TelemetryMessage>.ProcessIncomingMessage(TelemetryMessage message)
    {
      // A null message is dropped with no log entry and no reply.
      if (message is not null)
      {
        // This is non-null only for an UnrecognizedMessage. The null-forgiving uses below rely on
        // MessageType being Unrecognized exactly for that class.
        var unrecognizedMessage = message as UnrecognizedMessage;

        // Notify user
        if (message.MessageType != TelemetryMessageType.Ping)
        {
          // Pings are left out of the log because they recur every ping interval. Unrecognized
          // messages are logged as warnings with their numeric id.
          if (message.MessageType != TelemetryMessageType.Unrecognized)
          {
            // Record what we're doing
            AddLogEntry(Severity.Debug, "Received '{0}'", message.GetType().Name);
          }
          else
          {
            // Record what we're doing
            AddLogEntry(Severity.Warning, "Received unrecognized message id {0}", (int)unrecognizedMessage!.UnrecognizedMessageType);
          }
        }

        // Handle message
        switch (message.MessageType)
        {
          // Each cast assumes the decoder pairs MessageType with its message class. A mismatch
          // throws InvalidCastException out of this callback.
          case TelemetryMessageType.ProtocolInformation: HandleProtocolInformation((ProtocolInformationMessage)message); break;
          case TelemetryMessageType.Unrecognized: HandleUnrecognizedMessage(unrecognizedMessage!); break;
          case TelemetryMessageType.Ping: HandlePing((PingMessage)message); break;
          case TelemetryMessageType.SubscribeTelemetryKeys: HandleSubscribeTelemetryKeys((SubscribeTelemetryKeysMessage)message); break;
          case TelemetryMessageType.PublishTelemetryKeys: HandlePublishTelemetryKeys((PublishTelemetryKeysMessage)message); break;
          case TelemetryMessageType.RequestPCPrivate: HandleRequestPCPrivate((RequestPCPrivateMessage)message); break;
          case TelemetryMessageType.ProvidePCPrivate: HandleProvidePCPrivate((ProvidePCPrivateMessage)message); break;
          case TelemetryMessageType.SubscribeRadios: HandleSubscribeRadios((SubscribeRadiosMessage)message); break;
          case TelemetryMessageType.PublishRadios: HandlePublishRadios((PublishRadiosMessage)message); break;
          case TelemetryMessageType.LegacyRequestDataStream: HandleLegacyRequestDataStream((LegacyRequestDataStreamMessage)message); break;
          case TelemetryMessageType.RequestDataStream: HandleRequestDataStream((RequestDataStreamMessage)message); break;
          case TelemetryMessageType.StartOfDataStream: HandleStartOfDataStream((StartOfDataStreamMessage)message); break;
          case TelemetryMessageType.PublishRadioProperties: HandlePublishRadioProperties((PublishRadioPropertiesMessage)message); break;
          case TelemetryMessageType.SubscribeDeviceIdMappings: HandleSubscribeDeviceIdMappings((SubscribeDeviceIdMappingsMessage)message); break;
          case TelemetryMessageType.SubscribeDevicePropertyMappings: HandleSubscribeDevicePropertiesMappings((SubscribeDevicePropertyMappingsMessage)message); break;
          case TelemetryMessageType.PublishDeviceIdMappings: HandlePublishDeviceIdMapping((PublishDeviceIdMappingMessage)message); break;
          case TelemetryMessageType.PublishDevicePropertyMappings: HandlePublishDevicePropertiesMappings((PublishDevicePropertyMappingsMessage)message); break;
          case TelemetryMessageType.Error: HandleErrorMessage((ErrorMessage)message); break;

          // Any TelemetryMessageType without a case throws, so a new message type needs an entry
          // in this switch.
          default: throw new UnexpectedEnumValueException(nameof(message.MessageType), (int)message.MessageType, typeof(TelemetryMessageType));
        }
      }
    }

    /// <inheritdoc cref="IFixedHeaderTcpMessagingConnectionCallback{T}.OnFinalMessageSent"/>
    void IFixedHeaderTcpMessagingConnectionCallback<TelemetryMessage>.OnFinalMessageSent()
    {
      // Detach hands the underlying TcpConnection to OnFinalMessageSent, which owns it from then
      // on.
      OnFinalMessageSent(m_messagingHandler!.Detach()!);
      // The flag is set after the hand-over; from then on SendPingIfRequired queues no more pings.
      m_hasFinalMessageBeenSent = true;
    }

    /// <summary>
    /// Handles notification that the final message has been sent
    /// </summary>
    /// <param name="connection">The detached connection</param>
    protected virtual void OnFinalMessageSent(TcpConnection connection)
    {
      if (connection is null)
      {
        throw new ArgumentNullException(nameof(connection));
      }
      // The base version disposes the detached connection, so an override that keeps it must not
      // call this.
      connection.Dispose();
    }

    /// <summary>
    /// Sends the protocol information message
    /// </summary>
    private void SendProtocolInformation()
    {
      // Ensure that we only send this once
      bool send = false;
      lock (m_hasProtocolInformationBeenSentLock)
      {
        if (!m_hasProtocolInformationBeenSent)
        {
          m_hasProtocolInformationBeenSent = true;
          send = true;
        }
      }

      // Send it
      if (send)
      {
        // The message is queued outside the lock; the flag alone guarantees a single send.
        QueueMessage(new ProtocolInformationMessage());
      }
    }

    /// <summary>
    /// Sends a ping message if one is required
    /// </summary>
    private void SendPingIfRequired()
    {
      // Check to see if we need to send a ping
      if (!m_hasFinalMessageBeenSent && IsConnected && ((DateTime.Now - m_pingMessage.LastSendTime) > PingMessage.PingInterval))
      {
        // Queue a new ping
        QueueMessage(m_pingMessage);
      }
    }

    /// <summary>
    /// Handles receiving a ping
    /// </summary>
    /// <param name="message">The ping message</param>
    private void HandlePing(PingMessage message)
    {
      // Ensure that we've been asked to process pings
      if (m_pingHandlingEnabled)
      {
        // Check to see if the other side has reset
        if ((m_lastReceivedPingMessage is not null) &&
          (message.TimeSinceReset < m_lastReceivedPingMessage.TimeSinceReset) &&
          ((PingMessage.MaximumPossibleTimeSinceReset - m_lastReceivedPingMessage.TimeSinceReset) > PingMessage.PingResetWindow))
        {
          // Report that the connection is to be terminated
          AddLogEntry(Severity.Information, "Connection reset");

          // Disconnect
          OnDisconnected();
        }

        // The check above treats a drop in TimeSinceReset as a reset only when the previous value
        // was more than PingResetWindow below MaximumPossibleTimeSinceReset. A smaller gap is
        // taken as the counter wrapping. With a maximum of 1000 and a window of 10, 500 followed
        // by 3 is a reset, while 995 followed by 3 is a wrap. The new ping is stored even after a
        // reset disconnect, so it becomes the baseline for the next comparison.
        m_lastReceivedPingMessage = message;
        // PingCheck compares against this timestamp on a timer thread and disconnects once
        // PingMessage.PingTimeout passes without a new ping. No timer exists until the first ping
        // arrives, so a peer that never pings is never timed out here. The timer is created once.
        // It first fires after PingResetWindow and then every PingInterval.
        m_lastReceivedPingMessageTime = DateTime.Now;

        // Start monitoring the pings if needed
        if (m_pingCheckTimer is null)
        {
          // Start the timer to check for the pings still being enabled
          m_pingCheckTimer = new(PingCheck, null, PingMessage.PingResetWindow, PingMessage.PingInterval);

          // Record that pings are being checked
          AddLogEntry(Severity.Debug, "Ping checking enabled");
        }
      }
    }

    /// <summary>
    /// Disables ping handling
    /// </summary>
    /// <remarks>You still need to call this manually when you don't want to handle pings in the session</remarks>
    protected void DisablePingHandling()
    {
      // Disable ping handling
      m_pingHandlingEnabled = false;

      // Stop ping checking (if needed)
      if (m_pingCheckTimer is not null)
      {
        // Once disabled, HandlePing ignores pings and never recreates the timer, and nothing in
        // this class turns handling back on.
        m_pingCheckTimer.Dispose();
        m_pingCheckTimer = null;
      }

      // Record that pings are not being checked
      AddLogEntry(Severity.Debug, "Ping checking disabled");
    }

    /// <summary>
    /// Handles receiving protocol information
    /// </summary>
    /// <param name="message">The protocol information message</param>
    private void HandleProtocolInformation(ProtocolInformationMessage message)
    {
      // The reply goes out first, so the peer gets our identifier and versions even when they are
      // rejected below. The lock in SendProtocolInformation limits this to one send per instance,
      // whichever of this and OnSocketConnected comes first.
      SendProtocolInformation();
      bool isMatched = false;
      if (message.ProtocolIdentifier == ProtocolInformationMessage.ToolsetTelemetryProtocolIdentifier)
      {
        var highestMatchedVersion = message.HighestMatchingProtocolVersion;
        if (highestMatchedVersion.HasValue)
        {
          isMatched = true;
          // ActiveProtocolVersion stays 0 until this point. DeserializeMessage and
          // PublishDevicePropertiesMappings pass it on, so anything decoded or encoded earlier
          // uses 0.
          ActiveProtocolVersion = highestMatchedVersion.Value;
          AddLogEntry(Severity.Debug, "Using protocol version {0}", ActiveProtocolVersion);
        }
        else
        {
          // Report that there were no matching protocol versions
          AddLogEntry(Severity.Error, "The client and server don't have any matching supported protocol versions");
          AddLogEntry(Severity.Debug, "Supported client protocol version(s): " + string.Join(",", message.SupportedProtocolVersions));
          AddLogEntry(Severity.Debug, "Supported server protocol version(s): " + string.Join(",", ProtocolInformationMessage.CurrentlySupportedProtocolVersions));
          OnProtocolVersionMismatch();
        }
      }
      else
      {
        // Report that they are not using our protocol
        AddLogEntry(Severity.Error, "Protocol identifier mismatch");
        OnProtocolMismatch();
      }

      // See if we are matched
      if (isMatched)
      {
        // Fire a notification that we are connected
        OnConnected();
      }
      else
      {
        // Disconnect
        if (IsConnected)
        {
          // Before the first match IsConnected is still false. A mismatch on the initial exchange
          // therefore raises only the mismatch callback and no disconnect notification.
          OnDisconnected();
        }
      }
    }

    /// <summary>
    /// Queues a <see cref="TelemetryMessage"/> to be sent
    /// </summary>
    /// <param name="message">The <see cref="TelemetryMessage"/> to send</param>
    /// <exception cref="InvalidOperationException">The handler has already been cleaned up</exception>
    protected void QueueMessage(TelemetryMessage message)
    {
      if (m_messagingHandler is null)
      {
        throw new InvalidOperationException("The handler has already been cleaned up");
      }

      m_messagingHandler.QueueMessage(message);
    }

    /// <summary>
    /// Handles receiving a request for a data set
    /// </summary>
    /// <param name="message">The request message</param>
    private void HandleRequestPCPrivate(RequestPCPrivateMessage message)
    {
      // See if we have it
      if (m_pcPrivateDataSetCache.TryOpenDataSetRead(message.SetupIdentifier, out var pcPrivate))
      {
        // Record what we are doing
        AddLogEntry(Severity.Debug, "Sending PCPrivate for setup '{0}'", message.SetupIdentifier);

        // Build our response and queue it
        ProvidePCPrivateMessage outMessage = new(message.SetupIdentifier, pcPrivate);
        // The stream from TryOpenDataSetRead is handed to the message and not disposed here. When
        // the set is not cached no reply is sent, so the requester gets neither data nor an error.
        QueueMessage(outMessage);
      }
    }

    /// <summary>
    /// Handles receiving missing data set
    /// </summary>
    /// <param name="message">The message containing the missing data set</param>
    private void HandleProvidePCPrivate(ProvidePCPrivateMessage message)
    {
      // Check to see if they sent us a data set
      if ((message.PCPrivate is not null) && (message.PCPrivate.Length > 0))
      {
        // Record that we received it
        AddLogEntry(Severity.Debug, "Retrieved PCPrivate for setup '{0}'", message.SetupIdentifier);

        // Cache it
        m_pcPrivateDataSetCache.CopyDataSetIn(message.SetupIdentifier, message.PCPrivate);
      }
      else
      {
        // Record that the request failed
        AddLogEntry(Severity.Error, "Failed to retrieve PCPrivate for setup '{0}'", message.SetupIdentifier);
      }
    }

    /// <summary>
    /// Handles receiving a subscription for telemetry keys
    /// </summary>
    /// <param name="subscribeTelemetryKeysMessage">The subscription message</param>
    private void HandleSubscribeTelemetryKeys(SubscribeTelemetryKeysMessage subscribeTelemetryKeysMessage) => OnHandleSubscribeTelemetryKeys();

    /// <summary>
    /// Handles receiving a subscription for telemetry keys
    /// </summary>
    protected virtual void OnHandleSubscribeTelemetryKeys()
    {
      // Ensure that we're subscribed to updates
      if (m_telemetryKeysChangedAction is null)
      {
        // Start by subscribing to updates as recently the setup identifier, device name, and serial number may have changed
        m_telemetryKeysChangedAction = OnTelemetryDecodeCacheKeysChanged;
        // The client is added only once per instance and removed in Dispose. Keys are published
        // from the cache callback rather than here, and only while connected.
        TelemetryDecodeCache.AddClient(m_telemetryKeysChangedAction);
      }
    }

    /// <summary>
    /// Publishes current telemetry keys
    /// </summary>
    private void PublishTelemetryKeys()
    {
      lock (m_telemetryKeysLock)
      {
        // Ensure we have keys
        if (m_telemetryKeys is not null)
        {
          // Record what we are doing
          AddLogEntry(Severity.Debug, "Sending {0} key(s)", m_telemetryKeys.Count());

          // Build our response and queue it
          PublishTelemetryKeysMessage message = new(m_telemetryKeys);
          // The whole cached list is sent, not just the keys that triggered the publish, and it is
          // queued while the key lock is held.
          QueueMessage(message);
        }
      }
    }

    /// <summary>
    /// Handles receiving telemetry keys
    /// </summary>
    /// <param name="message">The message containing the telemetry keys</param>
    private void HandlePublishTelemetryKeys(PublishTelemetryKeysMessage message)
    {
      // Record what we received
      AddLogEntry(Severity.Debug, "Received {0} key(s)", message.Keys.Count());

      // Keys are deduplicated with List.Contains, which relies on TelemetryKeyData equality. Known
      // keys skip Persist but are still checked against the PCPrivate cache.
      lock (m_telemetryKeysLock)
      {
        // Create our list if it doesn't exist
        if (m_telemetryKeys is null)
        {
          m_telemetryKeys = new();
        }

        // Iterate through the keys
        foreach (var newKey in message.Keys)
        {
          // See if this is a new key
          if (!m_telemetryKeys.Contains(newKey))
          {
            // Record that we're caching a key
            AddLogEntry(Severity.Debug, "Caching new key '{0}'", newKey.TelemetryKey);

            // Add it to our list
            m_telemetryKeys.Add(newKey);

            // Add it to the decode cache
            TelemetryDecodeCache.Persist(new TelemetryDecodeInformation(newKey.TelemetryKey, newKey.SetupIdentifier, newKey.DeviceName, newKey.SerialNumber, newKey.CreationTime));
          }

          // Check to see if we have this data set
          if (!m_pcPrivateDataSetCache.Contains(newKey.SetupIdentifier))
          {
            // Record what we're doing
            AddLogEntry(Severity.Debug, "Requesting PCPrivate for setup '{0}'", newKey.SetupIdentifier);

            // Request it
            RequestPCPrivateMessage outMessage = new(newKey.SetupIdentifier);
            // This request repeats every time a key arrives while its setup is uncached, until the
            // data set is received.
            QueueMessage(outMessage);
          }
        }
      }
    }

    /// <summary>
    /// Handles a change in the locally-available telemetry keys
    /// </summary>
    /// <param name="infos">The updated telemetry keys</param>
    private void OnTelemetryDecodeCacheKeysChanged(IEnumerable<TelemetryDecodeInformation> infos)
    {
      var needsPublishing = false;

      // New keys are matched on key, setup identifier and serial number. Device name and creation
      // time are not compared.
      lock (m_telemetryKeysLock)
      {
        // Create our list if it doesn't exist
        if (m_telemetryKeys is null)
        {
          m_telemetryKeys = new();
        }

        // Iterate any new keys
        foreach (TelemetryDecodeInformation info in infos.Where(i => !m_telemetryKeys.Any(k => (k.TelemetryKey == i.Key) && (k.SetupIdentifier == i.SetupIdentifier) && (k.SerialNumber == i.SerialNumber))))
        {
          // See if we have the device name for this key
          var deviceName = GetDeviceName(info.SetupIdentifier);
          // A key whose device name cannot be read is not cached, so it is retried on the next
          // change notification.
          if (!string.IsNullOrEmpty(deviceName))
          {
            // Now it needs publishing
            needsPublishing = true;

            // Add it to our cache
            m_telemetryKeys.Add(new(info, deviceName!));
          }
        }
      }

      // Publish the keys
      if (needsPublishing && IsConnected)
      {
        // This is called after the lock is released, and PublishTelemetryKeys takes the lock
        // itself. A key cached while disconnected goes out only with a later publish that adds
        // another key.
        PublishTelemetryKeys();
      }
    }

    /// <summary>
    /// Gets the device name for a given setup identifier
    /// </summary>
    /// <param name="setupIdentifier">The setup identifier of the data set to use</param>
    /// <returns>The device name</returns>
    private string GetDeviceName(Guid setupIdentifier)
    {
      // An empty string is returned on every failure, and callers treat empty as no device name.
      var result = string.Empty;
      if (m_pcPrivateDataSetCache.TryOpenDataSetRead(setupIdentifier, out var pcPrivateStream))
      {
        try
        {
          // Read in the device name
          using (var store = DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivateStream!))
          {
            // The store is disposed by the using block before the stream is disposed in finally.
            result = new SetupInformationDataSet(store).DeviceName;
          }

          // Warn the user if the name is empty
          if (string.IsNullOrEmpty(result))
          {
            AddLogEntry(Severity.Error, "Failed to determine device name for setup '{0}' (DeviceName in PCPrivate is empty)", setupIdentifier);
          }
        }
        catch (FileFormatException ex)
        {
          // Only FileFormatException is caught here. Any other read error propagates to the caller
          // after the stream is disposed.
          AddLogEntry(Severity.Error, "Failed to determine device name for setup '{0}' (PCPrivate is invalid ({1}))", setupIdentifier, ex.Message);
        }
        finally
        {
          if (pcPrivateStream is not null)
          {
            pcPrivateStream.Dispose();
          }
        }
      }
      else
      {
        AddLogEntry(Severity.Error, "Failed to determine device name for setup '{0}' (failed to find PCPrivate)", setupIdentifier);
      }

      return result;
    }

    /// <summary>
    /// Handles receiving a request for radio information
    /// </summary>
    /// <param name="message">The request message</param>
    private void HandleSubscribeRadios(SubscribeRadiosMessage message) => OnHandleSubscribeRadios();

    /// <summary>
    /// Handles receiving a subscription for radio information
    /// </summary>
    protected virtual void OnHandleSubscribeRadios()
    {
    }

    /// <summary>
    /// Handles receiving radio information
    /// </summary>
    /// <param name="message">The radio information message</param>
    private void HandlePublishRadios(PublishRadiosMessage message) => OnHandlePublishRadios(message.Radios!);

    /// <summary>
    /// Handles receiving radio information
    /// </summary>
    /// <param name="radios">The radios found by the service</param>
    /// <remarks>A subscription is implied with a publish message</remarks>
    protected virtual void OnHandlePublishRadios(IEnumerable<string> radios)
    {
    }

    /// <summary>
    /// Handles a request to start a data stream
    /// </summary>
    /// <param name="message">The request message for creating a data stream</param>
    private void HandleLegacyRequestDataStream(LegacyRequestDataStreamMessage message)
    {
      // Queue the start
      m_messagingHandler!.QueueFinalMessage(new StartOfDataStreamMessage());

      // Let the user function do their work
      OnHandleRequestDataStream(message.RadioName!);
    }

    /// <summary>
    /// Handles a request to start a data stream
    /// </summary>
    /// <param name="message">The request message for creating a data stream</param>
    private void HandleRequestDataStream(RequestDataStreamMessage message)
    {
      // Queue the start
      m_messagingHandler!.QueueFinalMessage(new StartOfDataStreamMessage());

      // Let the user function do their work
      OnHandleRequestDataStream(message.RadioName!);
    }

    /// <summary>
    /// Handles a request to start a data stream
    /// </summary>
    /// <param name="radioName">The name of the radio behind the request</param>
    /// <remarks>A subscription is implied with a data stream request</remarks>
    protected virtual void OnHandleRequestDataStream(string radioName)
    {
    }

    /// <summary>
    /// Handles the start of a data stream message
    /// </summary>
    /// <param name="message">The initial message</param>
    private void HandleStartOfDataStream(StartOfDataStreamMessage message) => OnHandleStartOfDataStream(m_messagingHandler!.Detach()!);

    /// <summary>
    /// Handles the start of a data stream
    /// </summary>
    /// <param name="connection">The detached connection</param>
    protected virtual void OnHandleStartOfDataStream(TcpConnection connection)
    {
      if (connection is null)
      {
        throw new ArgumentNullException(nameof(connection));
      }

      // The base version disposes the detached connection, so an override that keeps using the
      // stream must not call this.
      connection.Dispose();
    }

    /// <summary>
    /// Handles receiving radio property information
    /// </summary>
    /// <param name="message">The radio properties information message</param>
    private void HandlePublishRadioProperties(PublishRadioPropertiesMessage message) => OnHandlePublishRadioProperties(message.RadioName!, message.Properties!);

    /// <summary>
    /// Handles receiving radio property information
    /// </summary>
    /// <param name="radioName">The name of the radio</param>
    /// <param name="properties">The radio properties</param>
    protected virtual void OnHandlePublishRadioProperties(string radioName, IDictionary<string, string> properties)
    {
    }

    /// <summary>
    /// Called when the <see cref="TelemetryService.DevicePropertiesMappings"/> change
    /// </summary>
    /// <param name="sender">Sender of the event</param>
    /// <param name="e">The arguments for the event</param>
    private void m_telemetryService_DevicePropertiesMappingsChanged(object? sender, EventArgs e)
    {
      // Check to see if anybody is listening for updates
      if (Interlocked.CompareExchange(ref m_isSubscribedToDeviceIdMappings, s_false, s_false) == s_true)
      {
        // The flags are read atomically by a CompareExchange whose comparand and value are equal,
        // which leaves them unchanged. Once set by a subscription they are not cleared in this
        // class.
        PublishDeviceIdMappings();
      }
      // Both publishes send the same DevicePropertiesMappings collection, each in its own message
      // type.
      if (Interlocked.CompareExchange(ref m_isSubscribedToDevicePropertiesMappings, s_false, s_false) == s_true)
      {
        PublishDevicePropertiesMappings();
      }
    }

    /// <summary>
    /// Handles receiving device ID mapping information
    /// </summary>
    /// <param name="message">The device ID mapping message</param>
    private void HandlePublishDeviceIdMapping(PublishDeviceIdMappingMessage message) => OnHandlePublishDeviceIdMapping(message.Mappings!);

    /// <summary>
    /// Handles receiving a subscription for device ID mappings
    /// </summary>
    /// <param name="message">Message containing the subscription request</param>
    private void HandleSubscribeDeviceIdMappings(SubscribeDeviceIdMappingsMessage message) => OnHandleSubscribeDeviceIdMappings();

    /// <summary>
    /// Handles receiving a subscription for device ID mappings
    /// </summary>
    protected virtual void OnHandleSubscribeDeviceIdMappings()
    {
      // Ensure that we have a telemetry service
      if (m_telemetryService is not null)
      {
        // Register that we've been subscribed
        Interlocked.Exchange(ref m_isSubscribedToDeviceIdMappings, s_true);

        // Publish the current properties
        PublishDeviceIdMappings();
      }
    }

    /// <summary>
    /// Handles receiving device ID mapping information
    /// </summary>
    /// <param name="mappings">The device ID mappings</param>
    protected virtual void OnHandlePublishDeviceIdMapping(IEnumerable<DevicePropertiesMapping> mappings)
    {
      // Device ID mappings and property mappings both update the same service collection.
      if (mappings is null)
      {
        throw new ArgumentNullException(nameof(mappings));
      }

      // Check to see if we have a telemetry service
      if (m_telemetryService is not null)
      {
        // Record what we are doing
        AddLogEntry(Severity.Debug, "Received {0} device ID mapping(s)", mappings.Count());

        // Update the mappings
        m_telemetryService.UpdateDevicePropertiesMappings(mappings);
      }
    }

    /// <summary>
    /// Publishes current device ID mappings
    /// </summary>
    private void PublishDeviceIdMappings()
    {
      // Ensure that we have a telemetry service
      if (m_telemetryService is not null)
      {
        // Get the current set of properties
        var mappings = m_telemetryService.DevicePropertiesMappings;
        // Nothing is sent for an empty collection, so a subscriber gets no message until at least
        // one mapping exists. The collection is enumerated up to three times.
        if (mappings.Any())
        {
          // Record what we are doing
          AddLogEntry(Severity.Debug, "Sending {0} device properties mapping(s)", mappings.Count());

          // Queue the mappings
          QueueMessage(new PublishDeviceIdMappingMessage(mappings));
        }
      }
    }

    /// <summary>
    /// Handles receiving device property information
    /// </summary>
    /// <param name="message">The device property information message</param>
    private void HandlePublishDevicePropertiesMappings(PublishDevicePropertyMappingsMessage message) => OnHandlePublishDevicePropertiesMappings(message.Mappings!);

    /// <summary>
    /// Handles receiving a subscription for device property information
    /// </summary>
    /// <param name="message">Message containing the subscription request</param>
    private void HandleSubscribeDevicePropertiesMappings(SubscribeDevicePropertyMappingsMessage message) => OnHandleSubscribeDevicePropertiesMappings();

    /// <summary>
    /// Handles receiving a subscription for device property information
    /// </summary>
    private void OnHandleSubscribeDevicePropertiesMappings()
    {
      // Ensure that we have a telemetry service
      if (m_telemetryService is not null)
      {
        // Register that we've been subscribed
        Interlocked.Exchange(ref m_isSubscribedToDevicePropertiesMappings, s_true);

        // Publish the current properties
        PublishDevicePropertiesMappings();
      }
    }

    /// <summary>
    /// Handles receiving device property information
    /// </summary>
    /// <param name="mappings">The device property information</param>
    private void OnHandlePublishDevicePropertiesMappings(IEnumerable<DevicePropertiesMapping> mappings)
    {
      if (mappings is null)
      {
        throw new ArgumentNullException(nameof(mappings));
      }

      // Check to see if we have a telemetry service
      if (m_telemetryService is not null)
      {
        // Record what we are doing
        AddLogEntry(Severity.Debug, "Received {0} device properties mapping(s)", mappings.Count());

        // Update the mappings
        m_telemetryService.UpdateDevicePropertiesMappings(mappings);
      }
    }

    /// <summary>
    /// Publishes current property mappings
    /// </summary>
    private void PublishDevicePropertiesMappings()
    {
      // Ensure that we have a telemetry service
      if (m_telemetryService is not null)
      {
        // Get the current set of properties
        var mappings = m_telemetryService.DevicePropertiesMappings;
        // The property mappings message is encoded with the negotiated protocol version, unlike
        // the device ID message.
        if (mappings.Any())
        {
          // Record what we are doing
          AddLogEntry(Severity.Debug, "Sending {0} device ID mapping(s)", mappings.Count());

          // Queue the mappings
          QueueMessage(new PublishDevicePropertyMappingsMessage(mappings, ActiveProtocolVersion));
        }
      }
    }

    /// <summary>
    /// Handles receiving an error message
    /// </summary>
    /// <param name="message">The error message</param>
    private void HandleErrorMessage(ErrorMessage message) => OnHandleErrorMessage(message);

    /// <summary>
    /// Handles receiving an error message
    /// </summary>
    /// <param name="message">The error message</param>
    protected virtual void OnHandleErrorMessage(ErrorMessage message)
    {
      if (message is null)
      {
        throw new ArgumentNullException(nameof(message));
      }

      // Check to see if the description is empty
      if (string.IsNullOrEmpty(message.Description))
      {
        // Record what we received (w/o description)
        AddLogEntry(Severity.Error, "Message '{0}' resulted in error '{1}'", message.SourceMessageType, message.ErrorCode);
      }
      else
      {
        // Record what we received
        AddLogEntry(Severity.Error, "Message '{0}' resulted in error '{1}' ({2})", message.SourceMessageType, message.ErrorCode, message.Description);
      }
    }

    /// <summary>
    /// Handles receiving an unrecognized message
    /// </summary>
    /// <param name="message">The unrecognized message</param>
    private void HandleUnrecognizedMessage(UnrecognizedMessage message)
    {
      // Inform the sender that we couldn't understand them
      if (message.UnrecognizedMessageType != TelemetryMessageType.Ping)
      {
        // No error is returned for an undecodable ping, so a peer is not answered with an error
        // every ping interval.
        m_messagingHandler!.QueueMessage(new ErrorMessage(message.UnrecognizedMessageType, ErrorCode.UnrecognizedMessage, null));
      }
    }

    /// <summary>
    /// Adds a new log entry from the service
    /// </summary>
    /// <param name="severity">Severity of the log entry</param>
    /// <param name="logText">The log text</param>
    /// <param name="parameters">Parameters to the log text</param>
    protected void AddLogEntry(Severity severity, string logText, params object[] parameters)
    {
      if (string.IsNullOrEmpty(logText))
      {
        throw new ArgumentNullException(nameof(logText));
      }

      // An empty logText is rejected with ArgumentNullException even though it is not null.
      Log.Add(severity, m_logSource, logText, parameters);
    }

    #endregion

    #region Variables

    /// <summary>
    /// This is handed to the messaging handler as whole milliseconds, 100.
    /// </summary>
    private static readonly TimeSpan s_timeout = TimeSpan.FromMilliseconds(100);

    /// <summary>The source to use when logging</summary>
    private readonly string m_logSource;

    /// <summary>The prepared ping message to send</summary>
    private readonly PingMessage m_pingMessage = new();
    /// <summary>The object to use when locking <see cref="m_hasProtocolInformationBeenSent"/></summary>
    private object m_hasProtocolInformationBeenSentLock = new();
    /// <summary>The cached set of PCPrivate data sets</summary>
    private readonly PCPrivateDataSetCache m_pcPrivateDataSetCache;
    /// <summary>The telemetry service associated with this connection</summary>
    private TelemetryService? m_telemetryService;
    /// <summary>The connection that manages the messaging protocol</summary>
    private FixedHeaderTcpMessagingHandler<TelemetryMessage>? m_messagingHandler;

    /// <summary>Flag for whether or not we've sent the protocol version information</summary>
    private bool m_hasProtocolInformationBeenSent;
    /// <summary>Flag for whether or not ping handling is enabled</summary>
    private bool m_pingHandlingEnabled = true;
    /// <summary>Flag for whether or not the final message has been sent</summary>
    private bool m_hasFinalMessageBeenSent;
    /// <summary>The last valid (decoded) received ping message</summary>
    private PingMessage? m_lastReceivedPingMessage;
    /// <summary>The last time a valid ping message was received</summary>
    private DateTime? m_lastReceivedPingMessageTime;
    /// <summary>Timer object for checking latest pings</summary>
    private Timer? m_pingCheckTimer;
    /// <summary>The action to be used for informing the user that telemetry keys have changed</summary>
    private TelemetryDecodeCacheKeysChangedAction? m_telemetryKeysChangedAction;
    /// <summary>The object to use when locking <see cref="m_telemetryKeys"/></summary>
    private readonly object m_telemetryKeysLock = new();
    /// <summary>The cached list of telemetry keys</summary>
    private List<TelemetryKeyData>? m_telemetryKeys;

    /// <summary>The list of <see cref="ITelemetryConnectionCallback"/> objects</summary>
    private readonly List<ITelemetryConnectionCallback> m_callbacks = new();
    /// <summary>The object to use for locking <see cref="m_callbacks"/></summary>
    private readonly object m_callbackLock = new();
    /// <summary>Flag for whether or not we're connected</summary>
    private int m_isConnected;
    /// <summary>Flag for being subscribed to device ID mappings</summary>
    private int m_isSubscribedToDeviceIdMappings;
    /// <summary>Flag for being subscribed to device properties mappings</summary>
    private int m_isSubscribedToDevicePropertiesMappings;

    /// <summary>False value for methods using <see cref="Interlocked"/></summary>
    protected const int s_false = 0;
    /// <summary>True value for methods using <see cref="Interlocked"/></summary>
    protected const int s_true = 1;

    #endregion
  }

  #endregion
}
