using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.DataSets;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Windows.Threading;

namespace DordaVio.Toolset.Ethernet
{
   /// <summary>
   /// WatchService implementation for Ethernet communications devices
   /// </summary>
   internal sealed class EthernetWatchService
      : MarshalByRefObject, IWatchService, ISocketNotifications
   {
      /// <summary>
      /// Data items for packets to be sent
      /// </summary>
      private enum PacketType
      {
         /// <summary>
         /// Request subscribed data
         /// </summary>
         Request,

         /// <summary>
         /// Send watch channel setup
         /// </summary>
         Setup,
      }

      /// <summary>
      /// Source name for trace logging.
      /// </summary>
      private const string s_source = "EthernetWatchService";

      /// <summary>
      /// Mapping between client wants and how the device describes data
      /// </summary>
      [System.Diagnostics.DebuggerDisplay("{ChannelName}")]
      private sealed class Mapping
      {
         public readonly string ChannelName;
         public readonly List<IWatchClient> Clients = new List<IWatchClient>();
         public readonly ChannelInformation ChannelInformation;
         public readonly List<ITimestampedWatchClient> TimestampedClients
            = new List<ITimestampedWatchClient>();

         public Mapping(string channelName, ChannelInformation channelInformation)
         {
            this.ChannelInformation = channelInformation;
            this.ChannelName = channelName;
         }
      }

      /// <summary>
      /// Compares two <see cref="Mapping"/> instances by their channel names.
      /// </summary>
      private sealed class MappingComparer:EqualityComparer<Mapping>
      {
         #region EqualityComparer<Mapping> Overrides

         public override bool Equals(Mapping x, Mapping y)
         {
            // Two nulls are equal and one null is not. Otherwise only channel names are compared.
            return ((x == null) && (y == null))
               || ((y != null) 
                  && (x != null) && (x.ChannelName == y.ChannelName));
         }

         public override int GetHashCode(Mapping obj)
         {
            if (obj == null)
            {
               throw new ArgumentNullException("obj");
            }

            // Consistent with Equals, which compares names only.
            return obj.ChannelName.GetHashCode();
         }

         #endregion EqualityComparer<Mapping> Overrides
      }

      /// <summary>
      /// An collection mapping of device channel names to <see cref="Mapping"/>
      /// </summary>
      private sealed class ChannelMappings
         : System.Collections.ObjectModel.KeyedCollection<string, Mapping>
      {
         #region KeyedCollection<string, Mapping> Overrides

         /// <summary>
         /// Items are keyed by channel name, so adding a second mapping with the same name throws.
         /// MapClient checks Contains first.
         /// </summary>
         protected override string GetKeyForItem(Mapping item)
         {
            if (item == null)
            {
               throw new ArgumentNullException("item");
            }

            return item.ChannelName;
         }

         #endregion KeyedCollection<string, Mapping> Overrides
      }

      /// <summary>
      /// Controls the watch thread lifetime
      /// </summary>
      private sealed class WatchDispatcher : DispatcherObject
      { }

      /// <summary>
      /// Matches clients by reference, so the same client added twice is kept once.
      /// </summary>
      private sealed class WatchClientComparer
         : EqualityComparer<IWatchClient>
      {
         #region IEqualityComparer<IWatchClient> Overrides

         public override bool Equals(IWatchClient x, IWatchClient y)
         {
            // With interface operands, == compares references.
            return (x == y);
         }

         public override int GetHashCode(IWatchClient obj)
         {
            if (obj == null)
            {
               throw new ArgumentNullException("obj");
            }

            return obj.GetHashCode();
         }

         #endregion IEqualityComparer<IWatchClient> Overrides
      }

      /// <summary>
      /// Exposes <see cref="ChannelInformation"/> across AppDomain boundaries.
      /// </summary>
      [System.Diagnostics.DebuggerDisplay("{Name}")]
      private sealed class ChannelInformationProxy
         : MarshalByRefObject, IChannelInformation
      {
        public ChannelInformationProxy(ChannelInformation info, bool isExplicityLoggedDiagnostic)
        {
            ChannelInformation = info;
            // The diagnostic flag is cleared for channels that are explicitly logged.
            IsDiagnostic = info.IsDiagnostic && !isExplicityLoggedDiagnostic;
        }

        public string Name
         {
            get { return ChannelInformation.Name; }
         }

         public Quantity Quantity
         {
            get { return ChannelInformation.Quantity; }
         }

         public string UserUnit
         {
            get { return ChannelInformation.UserUnit; }
         }

         public bool IsDiagnostic { get; private set; }

         public bool IsHidden
         {
            get { return ChannelInformation.IsHidden; }
         }

         internal ChannelInformation ChannelInformation { get; private set; }

         /// <summary>
         /// Exposes the remoting lease of this proxy to callers across AppDomains.
         /// </summary>
         public ILease GetLifetimeServiceAsILease()
         {
            return GetLifetimeService() as ILease;
         }
      }

      private static readonly TimeSpan SocketThreadTimeout = TimeSpan.FromMilliseconds(100);

      /// <summary>
      /// Protects access to internal state.
      /// </summary>
      private readonly object m_syncObject = new object();

      /// <summary>
      /// The device endianness.
      /// </summary>
      private readonly bool m_isLittleEndian;

      /// <summary>
      /// The socket used to talk to the device (configured for UDP operation).
      /// </summary>
      private UdpSocket m_socket = null;

      /// <summary>
      /// The raw watch request packet (determined by this module, for subscribed channels).
      /// </summary>
      private readonly byte[] m_watchRequestPacket = null;

      /// <summary>
      /// Free running, high-frequency counter that controls change scopes.
      /// </summary>
      private int m_changeScopeCount;

      /// <summary>
      /// Dispatcher for our active methods, to keep them on one thread.
      /// </summary>
      private readonly WatchDispatcher m_dispatcher = new WatchDispatcher();

      /// <summary>
      /// The end point for the device, to which we send and from which we receive.
      /// </summary>
      private readonly System.Net.IPEndPoint m_endPoint;

      /// <summary>
      /// The channels that we are able to watch.
      /// </summary>
      private readonly SortedDictionary<string, IChannelInformation> m_availableChannels
         = new SortedDictionary<string, IChannelInformation>();

      /// <summary>
      /// Associates channel names with data to fill and ClientItems to notify.
      /// </summary>
      private List<Mapping> m_clientMapping = null;

      /// <summary>
      /// All attached clients.
      /// </summary>
      private readonly HashSet<IWatchClient> m_clients = new HashSet<IWatchClient>(new WatchClientComparer());

      /// <summary>
      /// Last packet that we sent for a watch setup.
      /// </summary>
      private byte[] m_setupPacket = null;

      /// <summary>
      /// Cookie for the next assembled setup packet (only applies when subscriptions have changed).
      /// </summary>
      private uint m_cookie = 0;

      /// <summary>
      /// True if the device has acknowledged the last setup packet with no error.
      /// </summary>
      private bool m_setupComplete = false;

      /// <summary>
      /// True if we have at least one client mapping to fulfil.
      /// </summary>
      private bool m_haveClientMappings = false;

      /// <summary>
      /// True when we have been told our watch setup is invalid (we're going to disconnect soon).
      /// </summary>
      private bool m_isPermanentError = false;

      /// <summary>
      /// True if the last send operation saw us as being connected.
      /// </summary>
      private bool m_wasConnectedWhenLastAttemptedSend = false;

      /// <summary>
      /// True when the device reports that it has sent watch data (transitions from/to).
      /// </summary>
      private bool m_isReceivingData = false;

      /// <summary>
      /// Buffer of incoming data from the device (Ethernet works with internal storage).
      /// </summary>
      private readonly byte[] m_incomingData = new byte[UInt16.MaxValue];

      /// <summary>
      /// Used to control the time when a watch setup packet will be resent to the 
      /// device. The time of <c>timespan.Zero</c> indicates that the next time that the watch setup
      /// packet is constructed, the next setup packet is sent immediately (and the timer is
      /// updated).
      /// </summary>
      private TimeSpan m_lastTimeWatchSetupSent = TimeSpan.Zero;

      /// <summary>
      /// The grace period for receiving data after the next watch setup is sent.
      /// </summary>
      private const int s_watchCookieGraceInterval = 100;

      /// <summary>
      /// Dictionary of bit fields mapped to per channel names
      /// </summary>
      private IDictionary<string, BitField[]> m_bitFields;

      /// <summary>
      /// Signalled when the modifications are made to the watch list or watch channels
      /// </summary>
      private AutoResetEvent m_watchListChangedEvent = new AutoResetEvent(false);

      /// <summary>
      /// <c>true</c> if TelemetryReceived protections on TelemetryChannels are enabled.
      /// </summary>
      private bool m_isConnectedPCTelemetrySupported;

      /// <summary>
      /// Used to dispose properly.
      /// </summary>
      private bool m_isDisposed;

      /// <summary>
      /// Common channel data set.
      /// </summary>
      private CommonChannelsDataSet m_commonChannelsDataSet;

      /// <summary>
      /// Name of the system time high channel (used to update connected client when PCTelemetry is not enabled).
      /// </summary>
      private const string s_systemTimeHigh = "System Time High";

      /// <summary>
      /// Name of the system time low channel (used to update connected client when PCTelemetry is not enabled).
      /// </summary>
      private const string s_systemTimeLow = "System Time Low";

      #region Communication constants.

      /// <summary>Transfer rate (used to determine transfer interval)</summary>
      private const int s_watchIntervalMilliseconds = 100;

      /// <summary>Watch channel limit in the OS.</summary>
      private const int MaximumWatchChannels = 999;

      /// <summary>The expected number of bytes in a data response synchronization block.</summary>
      private const int SyncDataSize = 4;

      #endregion Communication constants.

      /// <summary>
      /// Initializes a new instance of the <see cref="EthernetWatchService"/> class.
      /// </summary>
      /// <param name="isConnectedPCTelemetrySupported">Set to indicate if the PC Telemetry feature is enabled.</param>
      /// <param name="endpoint">Where we are sending data.</param>
      /// <param name="pcPrivateStore">The pc private store. Only used to fetch the Bit Fields (not updates)</param>
      /// <param name="deviceKey">Identifies the device (used to name the socket).</param>
      /// <param name="isLittleEndian">if set to <see langword="true" /> [is little endian].</param>
      public EthernetWatchService(
         bool isConnectedPCTelemetrySupported,
         System.Net.IPEndPoint endpoint,
         IDataSetStore pcPrivateStore,
         DeviceKey deviceKey,
         bool isLittleEndian)
      {
         m_isConnectedPCTelemetrySupported = isConnectedPCTelemetrySupported;
         m_endPoint = endpoint;
         m_isLittleEndian = isLittleEndian;

         // The request packet is fixed, so it is converted to device byte order once here.
         m_watchRequestPacket = BitConverter.GetBytes(11u);
         if (BitConverter.IsLittleEndian != m_isLittleEndian)
         {
            ByteSwapper.SwapBytes(m_watchRequestPacket);
         }

         Log.Add(Severity.Info, s_source, "Initializing");

         DetermineChannels(pcPrivateStore);

         // The socket timeout drives OnTimeout and so sets how often SendPacket() runs.
         m_socket = new UdpSocket(this, (int)SocketThreadTimeout.TotalMilliseconds, "Watch Socket " + deviceKey);
         // Binds to any local address on a system-chosen port. The device address is supplied with
         // each write.
         m_socket.Initialize(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0));
         m_commonChannelsDataSet = new CommonChannelsDataSet(pcPrivateStore);
      }

      /// <summary>
      /// Finalizes an instance of the <see cref="EthernetWatchService"/> class.
      /// </summary>
      ~EthernetWatchService()
      {
         Dispose(false);
      }

      /// <summary>
      /// Releases unmanaged and - optionally - managed resources.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         System.GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Releases unmanaged and - optionally - managed resources.
      /// </summary>
      /// <param name="disposing"><c>true</c> to release both managed
      /// and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
      private void Dispose(bool disposing)
      {
         // The flag is set first so that queued Subscribe, Unsubscribe, ProcessWatchData and
         // UpdateWatchList calls return without work. The finalizer path only sets the flag.
         m_isDisposed = true;
         if (disposing)
         {
            Log.Add(Severity.Info, s_source, "Cleaning up");

            if (m_socket != null)
            {
               m_socket.Dispose();
               m_socket = null;
            }

            if (m_watchListChangedEvent != null)
            {
               m_watchListChangedEvent.Dispose();
               m_watchListChangedEvent = null;
            }

            m_clients.Clear();

            if (m_commonChannelsDataSet != null)
            {
               m_commonChannelsDataSet.Dispose();
               m_commonChannelsDataSet = null;
            }

            // An empty dictionary is kept rather than null, so BitFields never returns null after
            // disposal.
            m_bitFields = new Dictionary<string, BitField[]>();

            m_availableChannels.Clear();
         }
      }

      public List<string> TelemetryChannels { get; set; }

      #region IWatchService Implementation.

      void IWatchService.Subscribe(IEnumerable<IWatchClient> clients)
      {
         if (clients == null)
         {
            throw new ArgumentNullException("clients");
         }

         if (!m_isDisposed)
         {
            // m_clients is only changed on the dispatcher thread, so calls from other threads are
            // queued there.
            if (!m_dispatcher.CheckAccess())
            {
               // The sequence is copied first so the queued call does not enumerate the caller's
               // collection later, after it may have changed.
               List<IWatchClient> clientsCopy = clients.ToList();
               m_dispatcher.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => ((IWatchService)this).Subscribe(clientsCopy)));
               return;
            }

            foreach (IWatchClient client in clients)
            {
               // Clients for channels the device does not offer are ignored. Subscribing does not
               // rebuild the watch list; that happens when the last change scope closes.
               if (m_availableChannels.ContainsKey(client.ChannelName) && !m_clients.Contains(client))
               {
                  m_clients.Add(client);
               }
            }
         }
      }

      void IWatchService.Unsubscribe(IEnumerable<IWatchClient> clients)
      {
         if (clients == null)
         {
            throw new ArgumentNullException("clients");
         }

         if (!m_isDisposed)
         {
            if (!m_dispatcher.CheckAccess())
            {
               List<IWatchClient> clientsCopy = clients.ToList();
               m_dispatcher.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => ((IWatchService)this).Unsubscribe(clientsCopy)));
               return;
            }

            foreach (IWatchClient client in clients)
            {
               m_clients.Remove(client);
            }
         }
      }

      public IDictionary<string, IChannelInformation> AvailableChannels
      {
         get
         {
            IDictionary<string, IChannelInformation> channels;
            // The dispatcher thread gets a read-only view of the live dictionary. Other threads
            // get a snapshot so later changes cannot affect their enumeration.
            if (m_dispatcher.Dispatcher.CheckAccess())
            {
               channels = m_availableChannels;
            }
            else
            {
               channels = new Dictionary<string, IChannelInformation>();
               foreach (KeyValuePair<string, IChannelInformation> pair in m_availableChannels)
               {
                  channels.Add(new KeyValuePair<string, IChannelInformation>(pair.Key, pair.Value));
               }
            }

            return new System.Collections.ObjectModel.ReadOnlyDictionary<string, IChannelInformation>(channels);
         }
      }

      /// <summary>
      /// Gets the bit field information for named channels.
      /// </summary>
      /// <value>A dictionary, keyed on channel name, providing the list of bit fields for complex channels.</value>
      public IDictionary<string, BitField[]> BitFields
      {
         get { return m_bitFields; }
      }

      /// <summary>
      /// Gets or sets if the PC Telemetry feature is enabled
      /// </summary>
      /// <value>
      /// <c>true</c> when the PC Telemetry feature is enabled
      /// </value>
      public bool IsConnectedPCTelemetrySupported
      {
         get
         {
            return m_isConnectedPCTelemetrySupported;
         }
         set
         {
            if (value != m_isConnectedPCTelemetrySupported)
            {
               Log.Add(Severity.Notice, s_source, "Connected PC Telemetry Support changed, updating watch channels");
               m_isConnectedPCTelemetrySupported = value;
               UpdateWatchList();
            }
         }
      }

      #endregion IWatchService Implementation.

      string IWatchService.GetCommonChannelName(CommonChannel commonChannel)
      {
         // Returns null once the service has been disposed.
         return m_commonChannelsDataSet == null ? null : m_commonChannelsDataSet[commonChannel];
      }

      #region MarshalByRefObject Overrides.

      ILease IMarshalByRefObject.GetLifetimeServiceAsILease()
      {
         return this.GetLifetimeService() as ILease;
      }

      #endregion MarshalByRefObject Overrides.

      /// <summary>
      /// Opens a change scope; the watch list is updated once all open change scopes
      /// have been disposed.
      /// </summary>
      /// <returns>
      /// An <see cref="System.IDisposable"/> that completes the change scope when disposed.
      /// </returns>
      public System.IDisposable GetChangeScope()
      {
         // Scopes may nest. The watch list is rebuilt only when the count returns to zero.
         Interlocked.Increment(ref m_changeScopeCount);
         return new ChangeScope(OnChangeScopeCompleted);
      }

      private void OnChangeScopeCompleted()
      {
         // Only the scope that closes last triggers the update. UpdateWatchList is always run on
         // the dispatcher thread.
         if (Interlocked.Decrement(ref m_changeScopeCount) == 0)
         {
            if (m_dispatcher.CheckAccess())
            {
               UpdateWatchList();
            }
            else
            {
               m_dispatcher.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => UpdateWatchList()));
            }
         }
      }
      #region ISocketNotifications Implementation.

      /// <summary>
      /// Called when a successful connection is made.
      /// </summary>
      /// <param name="sender">The socket reporting the event.</param>
      void DordaVio.Sockets.ISocketNotifications.OnConnect(object sender)
      {
         // Do nothing, watch doesn't care whether device thinks that it's connected.
      }

      /// <summary>
      /// Called when an attempt to connect failed, or when a connection failed after being connected.
      /// </summary>
      /// <param name="sender">The socket reporting the event.</param>
      /// <param name="exception">Reason why the socket is disconnecting.</param>
      void DordaVio.Sockets.ISocketNotifications.OnConnectFailed(object sender, SocketException exception)
      {
         // Do nothing (not even log), we can't do anything about it anyway.
      }

      /// <summary>
      /// Called when the communications device is disconnected.
      /// </summary>
      /// <param name="sender">The socket reporting the event.</param>
      void DordaVio.Sockets.ISocketNotifications.OnDisconnect(object sender)
      {
      }

      /// <summary>
      /// Called when trying to read data from a device.
      /// All data from a previous call has been returned.
      /// </summary>
      /// <param name="sender">The socket reporting the event.</param>
      unsafe void DordaVio.Sockets.ISocketNotifications.OnRead(object sender)
      {
         WatchDataResponseMessage dataResponseMessage;

         int bytesRead;
         fixed (byte* receivedPacket = &m_incomingData[0])
         {
            System.Net.IPEndPoint endpoint;
            bytesRead = m_socket.Read(receivedPacket, 0, m_incomingData.Length, out endpoint);
         }

         // Datagrams shorter than one 4-byte slot are ignored.
         if (bytesRead >= SyncDataSize)
         {
            using (MemoryStream incomingMemoryStream = new MemoryStream(m_incomingData))
            {
               UtilityMessage message = UtilityMessageFactory.Deserialize(new ByteReader(incomingMemoryStream, m_isLittleEndian));
               UtilityMessageId id = message.GetMessageIdentifier();

               switch (id)
               {
                  case UtilityMessageId.Acknowledgment:
                     #region Watch Setup Reply
                     {
                        AcknowledgementMessage response = (AcknowledgementMessage)message;

                        bool handled = true;
                        bool sendRequest = false; // future sends (when not yet requesting) are not immediate

                        switch (response.ErrorCode)
                        {
                           case OSError.NoError:
                              m_setupComplete = true;

                              lock (m_syncObject)
                              {
                                 // Data is requested only when the new setup contains channels.
                                 m_haveClientMappings = m_clientMapping.Any();
                                 // A clean acknowledgement clears any earlier permanent error.
                                 m_isPermanentError = false; // for now.

                                 // if there are client mappings, then send a request immediately, instead of 
                                 // waiting for a WaitOne(<timeout>) and then sending it.
                                 sendRequest = m_haveClientMappings;
                              }
                              break;
                           case OSError.InvalidArgument:
                              Log.Add(Severity.Error, s_source, "Invalid setup argument");
                              // A permanent error stops the timed setup resends in SendPacket().
                              // Connect signals a new setup when it sees this flag.
                              m_isPermanentError = true;
                              break;
                           case OSError.InvalidChannelId:
                              Log.Add(Severity.Error, s_source, "Invalid channel requested");
                              m_isPermanentError = true;
                              break;
                           case OSError.WatchDataPermissionDenied:
                              Log.Add(Severity.Error, s_source, "Access to channel not permitted");
                              m_isPermanentError = true;
                              break;
                           default:
                              handled = false;
                              Log.Add(Severity.Error, s_source, "Invalid response to watch setup request");
                              // Unknown errors are not permanent. Signalling the event makes the
                              // next SendPacket() call send the setup again.
                              m_isPermanentError = false; // let another setup be sent
                              break;
                        }

                        if (!m_isPermanentError)
                        {
                           if (handled)
                           {
                              // message was handled successfully, or attempted (whether handled or not)
                              if (sendRequest)
                              {
                                 SendPacket(PacketType.Request);
                              }
                           }
                           else
                           {
                              // no idea what to do, resend setup
                              m_watchListChangedEvent.Set();
                           }
                        }
                     }
                     break;
                  #endregion Watch Setup Reply
                  case UtilityMessageId.WatchDataResponseMessage:
                     #region Data Response

                     if (m_setupComplete)
                     {
                        dataResponseMessage = (WatchDataResponseMessage)message;

                        bool dataValid;
                        lock (m_syncObject)
                        {
                           // A reply whose cookie differs from the current setup was laid out for
                           // another channel list. Its values are never used.
                           dataValid = (dataResponseMessage.Cookie == m_cookie);
                        }

                        if (dataValid)
                        {
                           if (dataResponseMessage.Data.Any())
                           {
                              // Decoding and client updates run on the dispatcher thread at Render
                              // priority, where m_clientMapping is maintained. Only the queued
                              // message object crosses threads.
                              m_dispatcher.Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() => ProcessWatchData(dataResponseMessage)));

                              // m_isReceivingData only tracks transitions, so that start and stop
                              // are logged once each.
                              if (!m_isReceivingData)
                              {
                                 m_isReceivingData = true;
                                 Log.Add(Severity.Info, s_source, "Data being received");
                              }
                           }
                        }
                        else
                        {
                           // Ticks count from year 1, so this value is only meaningful as a
                           // difference from m_lastTimeWatchSetupSent.
                           TimeSpan now = TimeSpan.FromTicks(DateTime.UtcNow.Ticks);

                           // Setup resends caused by cookie mismatches are limited to one per 100
                           // ms. m_lastTimeWatchSetupSent starts at zero, so the first mismatch
                           // always resends.
                           if ((now.TotalMilliseconds - m_lastTimeWatchSetupSent.TotalMilliseconds) >= s_watchIntervalMilliseconds)
                           {
                              SendPacket(PacketType.Setup);
                              Log.Add(Severity.Notice, s_source, String.Format(CultureInfo.CurrentCulture,
                                 "Cookie mismatch (expected '{0}' received '{1}') - resending watch setup.",
                                 m_cookie,
                                 dataResponseMessage.Cookie));

                              m_lastTimeWatchSetupSent = TimeSpan.FromTicks(DateTime.UtcNow.Ticks);
                           }
                           else
                           {
                              Log.Add(Severity.Notice, s_source, String.Format(CultureInfo.CurrentCulture,
                                 "Cookie mismatch (expected '{0}' received '{1}') - ignoring as it's been less than 0.1s since previous cookie mismatch",
                                 m_cookie,
                                 dataResponseMessage.Cookie));
                           }
                        }
                     }
                     else
                     {
                        Log.Add(Severity.Warning, s_source, "Received watch data but not configured");
                     }
                     #endregion Data Response

                     break;
                  default:
                     Log.Add(Severity.Warning, s_source, "Unrecognised message id");
                     break;
               }
            }
         }
      }

      /// <summary>Called regularly to send data.</summary>
      /// <param name="sender">The socket reporting the event.</param>
      void DordaVio.Sockets.ISocketNotifications.OnTimeout(object sender)
      {
         SendPacket();
      }

      /// <summary>
      /// Called when trying to send data to a device.
      /// </summary>
      /// <param name="sender">The socket reporting the event.</param>
      void DordaVio.Sockets.ISocketNotifications.OnWrite(object sender)
      {
         SendPacket();
      }
      #endregion ISocketNotifications Implementation.

      /// <summary>
      /// Query the device to find out what channels it provides.
      /// </summary>
      private void DetermineChannels(IDataSetStore pcPrivateStore)
      {
         try
         {
            ChannelInformationDataSet channelInformationDataSet = new ChannelInformationDataSet(pcPrivateStore);
            LoggedChannelsDataSet loggedChannelsDataSet = new LoggedChannelsDataSet(pcPrivateStore, isScrutineering: false);
            // Protected channels are offered only when the setup protection code unlocks them.
            bool isProtectionUnlocked = ComponentManager.Instance.CheckDataProtection(channelInformationDataSet.SetupProtectionCode);
            m_bitFields = channelInformationDataSet.BitFields;

            foreach (KeyValuePair<string, ChannelInformation> pair in channelInformationDataSet.Channels)
            {
               ChannelInformation channelInformation = pair.Value;

               if (!channelInformation.IsProtected || isProtectionUnlocked)
               {
                  // An explicitly logged diagnostic channel is shown to users as non-diagnostic.
                  bool isExplicityLoggedDiagnostic = channelInformation.IsDiagnostic && loggedChannelsDataSet.IsChannelExplicitlyLogged(channelInformation.Name);

                  switch (channelInformation.ChannelType)
                  {
                     case ChannelType.Normalized:
                     case ChannelType.Basic:
                        // F64 channels are left out, matching MapClient and ProcessChannel, which
                        // reject F64.
                        if (channelInformation.IsAvailableForWatch && channelInformation.DataType != DataType.F64)
                        {
                           m_availableChannels.Add(pair.Key, new ChannelInformationProxy(channelInformation, isExplicityLoggedDiagnostic));
                        }
                        break;
                     case ChannelType.Math:
                        // No support for math channels (they are not on the device).
                        break;
                     default:
                        // Unknown channel types are not IOExceptions, so this throw escapes the
                        // constructor.
                        throw new UnexpectedEnumValueException("ChannelType", (int)channelInformation.ChannelType, typeof(ChannelType));
                  }
               }
            }
         }
         catch (IOException ex)
         {
            // On a read failure the bit fields become empty, and the available channels keep
            // whatever was added before the failure.
            Log.Add(Severity.Error, s_source, "Failed to initialize: {0}", ex.Message);
            m_bitFields = new Dictionary<string, BitField[]>();
         }
      }

      /// <summary>
      /// Updates the connected state of communications device.
      /// </summary>
      internal void Connect()
      {
         // Exchange returns the previous value, so wasConnected is true only if the flag was
         // already set.
         bool wasConnected = Interlocked.Exchange(ref m_isConnected, s_true) == s_true;

         // A first connect always signals a setup. A repeated connect signals one only after a
         // permanent error, and that case is logged as reconnecting.
         if (m_isPermanentError || !wasConnected)
         {
            m_watchListChangedEvent.Set();
            Log.Add(Severity.Info, s_source, wasConnected ? "Reconnecting" : "Connecting");
         }
      }

      /// <summary>
      /// Commands the socket to disconnect from the device.
      /// Error disconnects will lead to a reconnect, user disconnect to not.
      /// </summary>
      internal void Disconnect()
      {
         // The transition is logged only when the state actually changes from connected.
         if (Interlocked.Exchange(ref m_isConnected, s_false) == s_true)
         {
            Log.Add(Severity.Info, s_source, "Disconnecting");
         }
      }

      #region Watch Data.
      /// <summary>
      /// Raised when new data is received.
      /// </summary>
      public event EventHandler<ReceivedWatchDataEventArgs> ReceivedWatchData;

      private void OnReceivedWatchData(DateTime time)
      {
         if (ReceivedWatchData != null)
         {
            ReceivedWatchData(this, new ReceivedWatchDataEventArgs(time));
         }
      }
      #endregion Watch Data.

      /// <summary>
      /// Flag that controls the socket connected state
      /// </summary>
      private int m_isConnected;

      /// <summary>The value false - used when calling interlocked methods.</summary>
      private const int s_false = 0;

      /// <summary>The value true - used when calling interlocked methods.</summary>
      private const int s_true = 1;

      /// <summary>
      /// Processes data received from the device
      /// </summary>
      /// <param name="dataResponseMessage">The <see cref="WatchDataResponseMessage"/>
      /// to process.</param>
      private void ProcessWatchData(WatchDataResponseMessage dataResponseMessage)
      {
         if (!m_isDisposed)
         {
            bool dataValid;
            lock (m_syncObject)
            {
               // The cookie is checked again on the dispatcher thread. UpdateWatchList may have
               // replaced the mapping list and cookie since OnRead queued this message, and an old
               // layout would put values into the wrong channels.
               dataValid = (dataResponseMessage.Cookie == m_cookie);
            }

            if (dataValid)
            {
               byte[] data = dataResponseMessage.Data;
               int srcIndex = 0;

               // Each mapping owns one 4-byte slot in list order. The timestamp is always read
               // from the first two slots, which CreateMappingList fills with the system time high
               // and low channels. For example, 5 mappings need 20 bytes. An empty list still
               // needs 8 bytes because the timestamp is read regardless.
               int requiredLength = Math.Max(2 * SyncDataSize, m_clientMapping.Count * SyncDataSize);
               if ((data == null) || (data.Length < requiredLength))
               {
                  Log.Add(Severity.Warning, s_source, "Watch data too short ({0} bytes, expected {1})",
                     (data == null) ? 0 : data.Length, requiredLength);
                  return;
               }

               // Marry up the timestamp and channels
               uint seconds = BitConverter.ToUInt32(data, 0);
               // Offset 4 is the second slot, the system time low channel. Offset 0 is system time
               // high.
               uint fractionalMilliseconds = BitConverter.ToUInt32(data, 4);

               if (BitConverter.IsLittleEndian != m_isLittleEndian)
               {
                  ByteSwapper.SwapEndian(ref seconds);
                  ByteSwapper.SwapEndian(ref fractionalMilliseconds);
               }

               // The device sends the sub-second part as a 32-bit fraction of a whole second, so
               // it is scaled by 1000 / UInt32.MaxValue. For example, 0x80000000 gives about 500
               // ms and 0xFFFFFFFF gives 1000 ms.
               int milliseconds = (int)(1000.0f * (fractionalMilliseconds / (double)(UInt32.MaxValue)));

               // Rounds down to the 100 ms watch interval so every value in a packet shares an
               // interval-aligned stamp. For example, 537 ms becomes 500 ms and 99 ms becomes 0.
               milliseconds -= milliseconds % s_watchIntervalMilliseconds;

               // For example, seconds = 1000 and milliseconds = 500 give the Unix epoch plus
               // 1000.5 s.
               DateTime time = Time.UnixEpoch.AddSeconds(seconds + (milliseconds / (double)1000.0f));

               // Set the data.
               foreach (Mapping mapping in m_clientMapping)
               {
                  ProcessChannel(time, mapping, data, srcIndex);
                  // Every channel takes a 4-byte slot whatever its raw type. Narrower types are
                  // read from the start of their slot.
                  srcIndex += SyncDataSize; // all channels in OS watch message are a U32
               }

               OnReceivedWatchData(time);
            }
         }
      }

      /// <summary>
      /// Updates the channel. Allows normalization from the raw data type into a user normalized
      /// format.
      /// </summary>
      /// <param name="time">The time stamp of the data.</param>
      /// <param name="mapping">The mapping.</param>
      /// <param name="buffer">The received data.</param>
      /// <param name="offset">The offset of the channel value in the data.</param>
      private void ProcessChannel(DateTime time, Mapping mapping, byte[] buffer, int offset)
      {
         double value;

         ChannelInformation info = mapping.ChannelInformation;
         switch (info.ChannelType)
         {
            case ChannelType.Normalized:
            case ChannelType.Basic:

               switch (info.RawDataType)
               {
                  case DataType.U8:
                     // A U8 value is the first byte of its slot.
                     value = buffer[offset];
                     break;
                  case DataType.S8:
                     // The cast reads the byte as two's complement, so 0xFF gives -1.
                     value = (sbyte)buffer[offset];
                     break;
                  case DataType.U16:
                  {
                     UInt16 u16 = BitConverter.ToUInt16(buffer, offset);
                     if (BitConverter.IsLittleEndian != m_isLittleEndian)
                     {
                        ByteSwapper.SwapEndian(ref u16);
                     }
                     value = u16;
                     break;
                  }
                  case DataType.S16:
                  {
                     Int16 s16 = BitConverter.ToInt16(buffer, offset);
                     if (BitConverter.IsLittleEndian != m_isLittleEndian)
                     {
                        ByteSwapper.SwapEndian(ref s16);
                     }
                     value = s16;
                     break;
                  }
                  case DataType.U32:
                  {
                     UInt32 u32 = BitConverter.ToUInt32(buffer, offset);
                     if (BitConverter.IsLittleEndian != m_isLittleEndian)
                     {
                        ByteSwapper.SwapEndian(ref u32);
                     }
                     value = u32;
                     break;
                  }
                  case DataType.S32:
                  {
                     Int32 s32 = BitConverter.ToInt32(buffer, offset);
                     if (BitConverter.IsLittleEndian != m_isLittleEndian)
                     {
                        ByteSwapper.SwapEndian(ref s32);
                     }
                     value = s32;
                     break;
                  }
                  case DataType.F32:
                  {
                     float f32 = BitConverter.ToSingle(buffer, offset);
                     if (BitConverter.IsLittleEndian != m_isLittleEndian)
                     {
                        ByteSwapper.SwapEndian(ref f32);
                     }
                     value = f32;
                     break;
                  }
                  case DataType.F64:
                     // DetermineChannels never lists F64 channels and MapClient rejects them, so
                     // listed channels do not reach this throw.
                     throw new NotSupportedException("The device does not support F64 channels.");
                  default:
                     throw new UnexpectedEnumValueException("RawDataType", (int)info.RawDataType, typeof(DataType));
               }

               // Update the channel value, normalizing if the data hasn't been normalized before
               if (info.ChannelType == ChannelType.Normalized)
               {
                  // Only normalized channels are scaled. Basic (e.g. bit field) channels keep their raw value so
                  // individual bits stay intact. For example, raw 100 with gain 0.1 and offset -40
                  // gives -30.
                  value = (value * info.NormalizationGain) + info.NormalizationOffset;
               }

               break;
            case ChannelType.Math:
               throw new NotSupportedException();
            default:
               throw new UnexpectedEnumValueException("channelType", (int)info.ChannelType, typeof(ChannelType));
         }

         // Timestamped clients get the packet time. Plain clients get only the value.
         foreach (ITimestampedWatchClient tsWatchClient in mapping.TimestampedClients)
         {
            tsWatchClient.UpdateValue(time, value);
         }
         foreach (IWatchClient normalWatchClient in mapping.Clients)
         {
            normalWatchClient.UpdateValue(value);
         }
      }

      /// <summary>
      /// Called at regular intervals, sends a packet to the device - either a data request or
      /// a watch setup packet.
      /// </summary>
      private void SendPacket()
      {
         // CompareExchange with equal values works as an atomic read of the flag.
         bool isConnected = Interlocked.CompareExchange(ref m_isConnected, s_true, s_true) == s_true;

         if ((m_watchListChangedEvent != null) && isConnected)
         {
            // WaitOne(0) polls without blocking, and the auto-reset event clears itself. Each
            // signal therefore sends exactly one setup, and a setup takes priority over a data
            // request.
            if (m_watchListChangedEvent.WaitOne(0))
            {
               SendPacket(PacketType.Setup);
            }
            else if (m_setupComplete)
            {
               // Data is requested only after the device has acknowledged the current setup. While
               // no clients are mapped, the request stops and the transition is logged once.
               if (m_haveClientMappings)
               {
                  SendPacket(PacketType.Request);
                  if (!m_isReceivingData)
                  {
                     Log.Add(Severity.Info, s_source, "Requesting data");
                  }
               }
               else if (m_isReceivingData)
               {
                  Log.Add(Severity.Info, s_source, "Data no longer required");
                  m_isReceivingData = false;
               }
            }
            else if (!m_isPermanentError)
            {
               // Send packet again (until successful) with setup complete
               if (SendPacket(PacketType.Setup))
               {
                  // Reached only when no setup acknowledgement has arrived and no permanent error
                  // is set. The setup is resent on each call until acknowledged, and this is
                  // logged only when a setup packet existed to send.
                  Log.Add(Severity.Warning, s_source, "Timeout: Resent setup");
               }
            }
         }

         if (isConnected)
         {
            // StartOrEnd Message
            if (!m_wasConnectedWhenLastAttemptedSend)
            {
               // Logged only on the transition from disconnected to connected.
               Log.Add(Severity.Info, s_source, "Restarted communication with device");
            }
         }
         else
         {
            // Clearing this after a disconnect makes the next connection log "Requesting data"
            // again.
            m_isReceivingData = false;

            if (m_wasConnectedWhenLastAttemptedSend)
            {
               Log.Add(Severity.Info, s_source, "Stopped communication with device (no longer connected)");
            }
         }

         m_wasConnectedWhenLastAttemptedSend = isConnected;
      }

      /// <summary>
      /// Checks to see if the channel list needs updating. If it does, this will update the
      /// cookie and generate a new watch setup packet. If no updating is required, this returns
      /// without performing any action.
      /// </summary>
      private void UpdateWatchList()
      {
         if (!m_isDisposed)
         {
            List<Mapping> newMapping = CreateMappingList();

            bool mappingListHasChanged = true;
            if (m_clientMapping != null)
            {
               // Only channel names and their order are compared. A change that only adds or
               // removes clients on existing channels sends no new setup.
               mappingListHasChanged = !m_clientMapping.SequenceEqual(newMapping, new MappingComparer());
            }

            // The list is replaced even when the names are unchanged, so client attachments made
            // in MapClient take effect without a new setup.
            m_clientMapping = newMapping;

            if (mappingListHasChanged)
            {
               // Logged only when the channel list itself has changed.
               Log.Add(Severity.Notice, s_source, "Requesting {0} channels", newMapping.Count);
               BuildSetupPacket();
               if (m_watchListChangedEvent != null)
               {
                  m_watchListChangedEvent.Set();
               }
            }
         }
      }

      /// <summary>
      /// Builds the list of mappings for clients to be filled in.
      /// </summary>
      /// <returns>A list of mappings</returns>
      private List<Mapping> CreateMappingList()
      {
         ChannelMappings mappings = new ChannelMappings();
         foreach (IWatchClient client in m_clients)
         {
            MapClient(client, mappings);
         }

         // Check we have the system timestamps
         if (mappings.Any())
         {
            // Timestamp channels are added only when some client mapping exists. With no clients
            // the list stays empty and the setup holds no channels.
            Mapping high, low;
            if (mappings.Contains(s_systemTimeHigh))
            {
               high = mappings[s_systemTimeHigh];
               // Removed here and reinserted at a fixed index below.
               mappings.Remove(high);
            }
            else
            {
               ChannelInformation channelInformation;

               IChannelInformation info;
               if (m_availableChannels.TryGetValue(s_systemTimeHigh, out info))
               {
                  channelInformation = ((ChannelInformationProxy)info).ChannelInformation;
               }
               else
               {
                  // these will never be sent to the user
                  channelInformation = new ChannelInformation(s_systemTimeHigh, 0, DataType.U32, Quantity.Time, String.Empty,
                     isDiagnostic: false, isProtected: false, description: String.Empty, groups: Enumerable.Empty<string>());
               }

               high = new Mapping(s_systemTimeHigh, channelInformation);
            }
            
            // System time high must be at index 0 and low at index 1, to match the offsets
            // ProcessWatchData reads. An existing mapping is removed and reinserted so its
            // subscribed clients are kept.
            mappings.Insert(0, high);
            if (mappings.Contains(s_systemTimeLow))
            {
               low = mappings[s_systemTimeLow];
               mappings.Remove(low);
            }
            else
            {
               ChannelInformation channelInformation;
               IChannelInformation info;
               if (m_availableChannels.TryGetValue(s_systemTimeLow, out info))
               {
                  channelInformation = ((ChannelInformationProxy)info).ChannelInformation;
               }
               else
               {
                  // these will never be sent to the user
                  channelInformation = new ChannelInformation(s_systemTimeLow, id: 0, dataType: DataType.U32, quantity: Quantity.None, userUnit: String.Empty,
                     isDiagnostic: false, isProtected: false, description: String.Empty, groups: Enumerable.Empty<string>());
               }

               low = new Mapping(s_systemTimeLow, channelInformation);
            }

            mappings.Insert(1, low);
         }

         if (mappings.Count > MaximumWatchChannels)
         {
            // The earlier channels in the list are kept and the rest are dropped.
            Log.Add(Severity.Warning, s_source, "Too many watch channels configured. Only the first {0} channels out of {1} will be requested (if the list of channels has changed).", MaximumWatchChannels, mappings.Count);
         }

         // The limit is applied after the timestamp channels are placed first, so they are never
         // cut off.
         return mappings.Take(MaximumWatchChannels).ToList();
      }

      /// <summary>Map a client onto the device's channel names, and buffer location (if the client is good).</summary>
      /// <param name="client">The client the map on to the device</param>
      /// <param name="mappings">A map of channels referenced indexed by channel name</param>
      private void MapClient(IWatchClient client, ChannelMappings mappings)
      {
         // Check the client is valid (and so channel wants to be watched)
         string channelName = client.ChannelName;

         Mapping mapping = null;
         // One mapping per channel name. Further clients of the same channel share it, so the
         // device sends the channel once.
         if (mappings.Contains(channelName))
         {
            // The channel is already watched from another client - attach the next client onto that mapping.
            mapping = mappings[channelName];
         }
         else
         {
            // Subscribe admits only clients whose channel is in m_availableChannels.
            // DetermineChannels stores only ChannelInformationProxy values there, so this lookup
            // and cast rely on both rules.
            ChannelInformation channelInformation = ((ChannelInformationProxy)m_availableChannels[channelName]).ChannelInformation;

            switch (channelInformation.ChannelType)
            {
               case ChannelType.Normalized:
               case ChannelType.Basic:
                  switch (channelInformation.RawDataType)
                  {
                     case DataType.U8:
                     case DataType.S8:
                     case DataType.U16:
                     case DataType.S16:
                     case DataType.U32:
                     case DataType.S32:
                     case DataType.F32:
                        break;
                     case DataType.F64:
                        throw new NotSupportedException("The device does not support F64 channels.");
                     default:
                        throw new UnexpectedEnumValueException("RawDataType", (int)channelInformation.RawDataType, typeof(DataType));
                  }

                  // Channels in TelemetryChannels get no mapping while PC telemetry is supported,
                  // so their clients receive no watch values. TelemetryChannels must be set
                  // whenever m_isConnectedPCTelemetrySupported is true.
                  if (!m_isConnectedPCTelemetrySupported || !TelemetryChannels.Contains(channelName))
                  { 
                     mapping = new Mapping(channelName, channelInformation);
                     mappings.Add(mapping);
                  }

                  break;
               case ChannelType.Math:
                  // No support for watching math channels.
                  throw new NotSupportedException();
               default:
                  throw new UnexpectedEnumValueException("ChannelType", (int)channelInformation.ChannelType, typeof(ChannelType));
            }
         }

         if (mapping != null)
         {
            ITimestampedWatchClient tsWatchClient = client as ITimestampedWatchClient;
            if (tsWatchClient != null)
            {
               mapping.TimestampedClients.Add(tsWatchClient);
            }
            else
            {
               mapping.Clients.Add(client);
            }
         }
      }

      /// <summary>
      /// Builds a new <see cref="m_setupPacket"/> based on <see cref="m_clientMapping"/>.
      /// </summary>
      private void BuildSetupPacket()
      {
         SetupWatchListRequestMessage requestMessage = new SetupWatchListRequestMessage();

         foreach (Mapping mapping in m_clientMapping)
         {
            switch (mapping.ChannelInformation.ChannelType)
            {
               case ChannelType.Normalized:
               case ChannelType.Basic:
                  // Names are unique because mappings are keyed by name. The check keeps the setup
                  // free of duplicates regardless.
                  if (!requestMessage.Channels.Contains(mapping.ChannelName))
                  {
                     requestMessage.Channels.Add(mapping.ChannelName);
                  }
                  break;
               case ChannelType.Math:
                  break;
               default:
                  throw new UnexpectedEnumValueException("ChannelType", (int)mapping.ChannelInformation.ChannelType, typeof(ChannelType));
            }
         }

         // The cookie is derived from the channel list and sent with the setup. Data replies carry
         // it back, and OnRead and ProcessWatchData compare it with m_cookie. unchecked keeps a
         // negative hash as its bit pattern, so -1 becomes 4294967295.
         requestMessage.Cookie = unchecked((uint)(requestMessage.Channels.GetHashCode()));

         using (MemoryStream memoryStream = new MemoryStream())
         {
            // The writer uses the device byte order, so the packet and cookie go out as the device
            // expects.
            ByteWriter writer = new ByteWriter(memoryStream, m_isLittleEndian);
            requestMessage.Serialize(writer);
            memoryStream.Flush();

            // The packet and cookie are replaced together under the lock. OnRead and SendPacket
            // then never pair a new packet with an old cookie.
            lock (m_syncObject)
            {
               m_setupPacket = memoryStream.ToArray();
               m_cookie = requestMessage.Cookie;
            }
         }
      }

      /// <summary>
      /// Sends the specified packet type to the socket.
      /// </summary>
      /// <param name="packetType">The type of packet to send.</param>
      /// <returns><c>true</c> if the packet type was valid.</returns>
      private bool SendPacket(PacketType packetType)
      {
         bool result = false;

         try
         {
            switch (packetType)
            {
               case PacketType.Request:
                  SendPacket(m_watchRequestPacket);
                  result = true;
                  break;
               case PacketType.Setup:
                  // Clearing this makes the timed SendPacket() stop requesting data until the
                  // device acknowledges the setup just sent.
                  m_setupComplete = false; // prevent further data requests
                  byte[] local;
                  lock (m_syncObject)
                  {
                     local = m_setupPacket;
                  }

                  // Before the first watch list is built there is no setup packet, and this call
                  // returns false.
                  if (local != null)
                  {
                     SendPacket(local);
                     result = true;
                  }
                  break;
               default:
                  throw new UnexpectedEnumValueException("packetType", (int)packetType, typeof(PacketType));
            }
         }
         catch (SocketException ex)
         {
            // Socket errors are logged, not rethrown. Terminal errors are logged as errors and
            // others as warnings.
            Log.Add(ex.IsTerminalSocketError ? Severity.Error : Severity.Warning, s_source,
               "Socket error sending watch message ({0})", ex.Message);
         }
         catch (ObjectDisposedException)
         {
            // Do nothing, we're shutting down.
         }

         return result;
      }

      /// <summary>
      /// Sends the indicated packet to the device
      /// </summary>
      /// <param name="packetData">The packet to send.</param>
      private unsafe void SendPacket(byte[] packetData)
      {
         if (packetData != null)
         {
            fixed (byte* watchPacket = &packetData[0])
            {
               m_socket.Write(watchPacket, 0, packetData.Length, m_endPoint);
            }
         }
      }
   }
}
