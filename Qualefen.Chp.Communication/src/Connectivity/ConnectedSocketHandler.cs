/*
 * Keeps a UDP request-and-response exchange with one device endpoint and maps what the device
 * reports onto registered connectable and auxiliary device objects. UpdateRequestMessage builds a
 * discovery or connection request, and OnWrite sends it. OnTimeout resends the request every 500
 * ms, or rebuilds it when the local route, an expected reset or a network change calls for that.
 * If no reply arrives for the timeout period (3000 ms normally), OnTimeout declares the link lost.
 * OnRead parses each response and, under m_lock, folds its records into cached fields, setting
 * m_changed when anything differs. CheckDeviceConnection then runs on the creating thread's
 * dispatcher and binds, reconnects or disconnects devices from that cached state; the socket
 * exists only after Initialize, and Dispose unsubscribes and closes it.
 */
using DordaVio.Sockets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Threading;
using DordaVio.Diagnostics;
using Qualefen.Chp.Communication.Messages;
using Qualefen.Chp.Communication.Properties;

namespace Qualefen.Chp.Communication.Connectivity
{
    /// <summary>
    /// Manages the communication for a connected UDP socket.
    /// </summary>
    public class ConnectedSocketHandler : DispatcherObject, IDisposable, ISocketNotifications
    {
        #region Constants

        /// <summary>
        /// Minimum gap between two request packets sent from OnTimeout. Six of these intervals (6 ×
        /// 500 = 3000 ms) form the normal connection timeout computed in the constructor.
        /// </summary>
        private static readonly TimeSpan s_sendInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Handed to the socket in Initialize as its timeout in whole milliseconds (250). This is
        /// half the send interval, so the interval check in OnTimeout only passes on some timeout
        /// notifications.
        /// </summary>
        private static readonly TimeSpan s_socketTimeout = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Comparer given to the component HashSet built in OnRead; it decides which component
        /// records count as duplicates when the set is filled.
        /// </summary>
        private static readonly DeviceComponentComparer s_componentVersionComparer = new DeviceComponentComparer();
        /// <summary>
        /// Set-equality comparer for whole component sets. OnRead uses it so a response counts as
        /// changed only when the components differ as a set, whatever their order and even though
        /// each response builds a new set instance.
        /// </summary>
        private static readonly IEqualityComparer<HashSet<DeviceComponent>> s_componentsComparer =
            HashSet<DeviceComponent>.CreateSetComparer();
        /// <summary>
        /// Device name the main device reports while a firmware update runs. ProcessChpInfoRecord
        /// leaves firmware, metafile and device name fields untouched while it sees this name.
        /// </summary>
        private static readonly string s_hardwareUpdateDeviceName = "HW Update";
        /// <summary>
        /// Metafile name that a registered device carries when its metafile is not known. A device
        /// with this name matches only while m_mainDeviceMetafileName is null or empty.
        /// </summary>
        private static readonly string s_unknownDeviceName = "<Unknown>";

        #endregion
        #region Data Members

        /// <summary>
        /// Byte order used both to serialize requests and to parse responses; it is also part of
        /// every auxiliary key built by GetAuxiliaryDeviceKey.
        /// </summary>
        private readonly bool m_isLittleEndian;
        /// <summary>
        /// Serialized request packet. Null means no packet is ready, so OnWrite sends nothing and
        /// the next OnTimeout tick rebuilds it. OnWrite reads it once into a local, so the array it
        /// pins and sends is the one it checked.
        /// </summary>
        private byte[] m_requestMessageBytes;
        /// <summary>
        /// Local address that connection requests carry as the reply address. IPAddress.None means
        /// no route to the device is known and stops UpdateRequestMessage from building a packet;
        /// IPAddress.Any is the fallback chosen by Initialize.
        /// </summary>
        private IPAddress m_localInterfaceAddress;
        private readonly List<IConnectableDevice> m_devices;
        private readonly List<IAuxiliaryConnectableDevice> m_auxiliaryDevices;
        /// <summary>
        /// Registered main device currently bound to this endpoint, or null when none matches the
        /// reported serial number and metafile name.
        /// </summary>
        private IConnectableDevice m_currentlyConnectedDevice;
        private IAuxiliaryConnectableDevice m_currentlyConnectedAuxiliaryDevice;
        private const int s_incomingBufferSize = 65536;
        private UdpSocket m_socket;
        private bool m_isDisposed;
        /// <summary>
        /// Count of consecutive non-terminal send failures in OnWrite; reset to zero after every
        /// successful write.
        /// </summary>
        private int m_sentMessageRetryCount;
        private const int s_maxRetries = 10;
        /// <summary>
        /// Set after each successful send and cleared by the first response that OnRead handles. A
        /// response that arrives while it is false is logged and ignored, so late or duplicate
        /// replies are dropped.
        /// </summary>
        private bool m_waitingForResponse;
        /// <summary>
        /// Main device OS port from the last protocol info record; zero disables the main device
        /// capability flags in ProcessExtendedDeviceInfoRecord.
        /// </summary>
        private int m_oSPort;
        /// <summary>
        /// Compatible metafile name resolved through the compatibility cache, written by both the
        /// main and ancillary record handlers and compared against registered devices'
        /// MetafileName.
        /// </summary>
        private string m_mainDeviceMetafileName;
        private string m_mainDeviceFirmwareName;
        /// <summary>
        /// Device name reported by the main device; ProcessExtendedDeviceInfoRecord also uses it as
        /// the device type when the record has none.
        /// </summary>
        private string m_deviceName;
        private Guid m_setupIdentifier;
        private int m_metafileVersion;
        private string m_variantName;
        private string m_bootVersion;
        private string m_osVersion;
        private string m_applicationVersion;
        /// <summary>
        /// Capability flags rebuilt from each response; a flip in any of them sets raiseEvent so
        /// CheckDeviceConnection pushes the new values.
        /// </summary>
        private bool m_supportsVariants;
        private bool m_supportsRenaming;
        private bool m_supportsNetworkAddressChange;
        private bool m_supportsAssociation;
        /// <summary>
        /// Whether the device reports that it holds a connection. It is set from responses and
        /// cleared on timeout, on an unreachable route and by the disconnect methods;
        /// CheckDeviceConnection branches on it.
        /// </summary>
        private bool m_connected;
        /// <summary>
        /// Command port of the ancillary or auxiliary device. Zero means association is skipped in
        /// ConnectDevice and connection is skipped in ConnectAuxiliaryDevice.
        /// </summary>
        private int m_ancillaryCommandPort;
        private int m_ancillaryAlternateDataSetPort;
        private string m_ancillaryDeviceName;
        /// <summary>
        /// Ancillary name before the latest rename. With rename set,
        /// DisconnectCurrentAuxiliaryDevice uses it to remove the association made under the old
        /// name.
        /// </summary>
        private string m_ancillaryDevicePreviousName;
        /// <summary>
        /// Whether the bound main device must list this ancillary as needing a setup send request;
        /// ConnectDevice adds or removes the name accordingly.
        /// </summary>
        private bool m_ancillaryRequiresSetupSendRequest;
        private string m_auxiliaryDeviceType;
        private int m_auxiliaryDeviceSerialNumber;
        /// <summary>
        /// Component set from the last response. It stays null until the first response, so that
        /// first response always counts as a change.
        /// </summary>
        private HashSet<DeviceComponent> m_componentVersions;
        /// <summary>
        /// Record kinds present in the latest handled response. They are replaced on each response,
        /// and ConnectDevice and ConnectAuxiliaryDevice act only on the kinds flagged here.
        /// </summary>
        private bool m_mainDeviceDetected;
        private bool m_ancillaryDeviceDetected;
        private bool m_auxiliaryDeviceDetected;
        /// <summary>
        /// Whether the last ancillary response carried a serial number record. Matching compares
        /// serial numbers against null when it is false.
        /// </summary>
        private bool m_auxiliaryDeviceSerialNumberDetected;
        /// <summary>
        /// Set whenever cached device state differs from what was pushed. CheckDeviceConnection
        /// acts only while it is set and clears it afterwards.
        /// </summary>
        private bool m_changed;
        /// <summary>
        /// Address the device last reported as holding its connection; UpdateConnectedMachineName
        /// resolves a name only when this changes.
        /// </summary>
        private IPAddress m_connectedMachineAddress;
        /// <summary>
        /// Null when this machine holds the connection; otherwise a host name, an address string or
        /// a resource text. ConnectDevice skips ancillary association unless it is null or empty.
        /// </summary>
        private string m_connectedMachineName;
        /// <summary>
        /// True when the device is held from this machine's address but on a port other than this
        /// socket's port.
        /// </summary>
        private bool m_isConnectedToADifferentPort;
        private bool m_isToolsetEcuAncillary;
        /// <summary>
        /// Interlocked flag using s_false and s_true. It is set when the bound device reports a
        /// reset pending and cleared when the device reports no connection. While set, every
        /// OnTimeout tick rebuilds and sends a discovery-type request.
        /// </summary>
        private int m_expectingReset;
        /// <summary>
        /// Interlocked flag set by the network-change handler. OnTimeout swaps it back to s_false
        /// and, if it was set, rebuilds the request packet; the disconnect methods and
        /// CheckDeviceConnection also clear it.
        /// </summary>
        private int m_possibleNetworkChangeDetected;
        private const int s_false = 0;
        private const int s_true = 1;
        /// <summary>
        /// Serial number of the main device, or of the ancillary's host device; -1 until a record
        /// reports one.
        /// </summary>
        private int m_mainDeviceSerialNumber = -1;
        private readonly IcmpEchoAuto m_icmpEcho;
        /// <summary>
        /// Time of the last send decision, in UTC. It is read without a lock in OnTimeout and
        /// passed on only for the timeout log.
        /// </summary>
        private DateTime m_lastMessageSent = DateTime.MinValue;
        /// <summary>
        /// UTC time of the last handled response, guarded by m_timingLock. ResetConnectionOnTimeout
        /// measures the timeout from it and resets it after each timeout.
        /// </summary>
        private DateTime m_lastResponse = DateTime.MinValue;
        /// <summary>
        /// Connection timeout: 3000 ms normally, 65535 ms for debugging. It is also sent to the
        /// device in connection requests.
        /// </summary>
        private readonly TimeSpan m_timeout;
        private readonly ConnectionType m_connectionType;
        private readonly IFirmwareCompatibilityCache m_compatibilityCache;
        /// <summary>
        /// When true, the handler only watches the device: it sends discovery requests instead of
        /// connection requests and does not ask to reconnect when the device reports no connection.
        /// </summary>
        private bool m_onlyMonitorDevice;
        /// <summary>
        /// Guards m_lastResponse and m_waitingForResponse, which the socket callbacks, the
        /// network-change handler and the disconnect methods all touch.
        /// </summary>
        private readonly object m_timingLock = new object();
        /// <summary>
        /// Guards connection state (m_connected, the detected flags, m_changed) and the cached
        /// fields while a response is applied or CheckDeviceConnection reads them.
        /// </summary>
        private readonly object m_lock = new object();
        private readonly string m_logSource = "Connected Socket Handler";
        /// <summary>
        /// Limits the route-lookup failure message to once per run of failures; it is cleared when
        /// a lookup succeeds.
        /// </summary>
        private bool m_sentFailedToObtainIPMessage;
        /// <summary>
        /// Limits the timeout warning to once until the next handled response clears it.
        /// </summary>
        private bool m_sentTimeoutMessage;
        /// <summary>
        /// True while the main device reports the firmware-update device name; it only limits the
        /// related log message to once per update.
        /// </summary>
        private bool m_firmwareUpdateInProgress;
        /// <summary>
        /// Last reported connection details. They are seeded with values that a first real report
        /// will differ from: IPAddress.None, and Int32.MaxValue, which is outside the UDP port
        /// range.
        /// </summary>
        private IPAddress m_previousConnectedAddress = IPAddress.None;
        private int m_previousConnectedPort = Int32.MaxValue;
        private int m_previousConnectedAncilliaryPort = Int32.MaxValue;
        /// <summary>
        /// Keeps the "disabling rename" error to one log entry until a record again supports
        /// renaming.
        /// </summary>
        private bool m_loggedDisablingRename;

        #endregion
        #region Construction

        /// <summary>
        /// Initializes a new instance of <see cref="ConnectedSocketHandler"/>.
        /// </summary>
        /// <param name="deviceEndPoint"><see cref="IPEndPoint"/> representing the device.</param>
        /// <param name="connectionType">The <see cref="ConnectionType"/> to use.</param>
        /// <param name="compatibilityCache">The compatibility cache to use to resolve compatible metafile names.</param>
        /// <param name="ancillaryDeviceName">The device name of the ancillary device if <paramref name="deviceEndPoint"/> represents an ancillary device. May be <see langword="null"/> or an empty string.</param>
        /// <param name="isLittleEndian">Whether or not device details are communicated in little endian byte order.</param>
        /// <param name="onlyMonitorDevice">Set to <see langword="true"/> to monitor the device connection, otherwise <see langword="false"/>.</param>
        /// <param name="isToolsetEcuAncillary">Indicates if the <paramref name="deviceEndPoint"/> is a Toolset ECU ancillary device endpoint.</param>
        /// <param name="useDebugConnectionTimeout">If <see langword="true"/> then a higher than normal timeout will
        /// be used to allow for debugging.</param>
        public ConnectedSocketHandler(
            IPEndPoint deviceEndPoint,
            ConnectionType connectionType,
            IFirmwareCompatibilityCache compatibilityCache,
            string ancillaryDeviceName,
            bool isLittleEndian,
            bool onlyMonitorDevice,
            bool isToolsetEcuAncillary,
            bool useDebugConnectionTimeout)
        {
            // Both null checks throw before any state is created or any event is subscribed.
            if (deviceEndPoint == null)
            {
                throw new ArgumentNullException("deviceEndPoint");
            }
            if (compatibilityCache == null)
            {
                throw new ArgumentNullException("compatibilityCache");
            }
            m_isLittleEndian = isLittleEndian;
            m_devices = new List<IConnectableDevice>();
            m_auxiliaryDevices = new List<IAuxiliaryConnectableDevice>();
            // Appends the ancillary name to the log source so log lines from several handlers can
            // be told apart.
            if(!string.IsNullOrEmpty(ancillaryDeviceName))
            {
                m_logSource = m_logSource + " (" + ancillaryDeviceName + ")";
            }
            m_onlyMonitorDevice = onlyMonitorDevice;
            if(!m_onlyMonitorDevice)
            {
                Log.Add(Severity.Info, m_logSource, "Connecting to: {0}", deviceEndPoint);
            }
            else
            {
                Log.Add(Severity.Info, m_logSource, "Monitoring: {0}", deviceEndPoint);
            }
            m_isToolsetEcuAncillary = isToolsetEcuAncillary;
            m_localInterfaceAddress = IPAddress.None;
            m_connectionType = connectionType;
            DeviceEndPoint = deviceEndPoint;
            // Echo helper built over a one-element sequence holding only the device address;
            // Dispose releases it.
            m_icmpEcho = new IcmpEchoAuto(Enumerable.Repeat(deviceEndPoint.Address, 1));

            // Example: normally 500 ms × 6 = 3000 ms. In debug mode it is ushort.MaxValue, 65535
            // ms, about 65.5 s, so pausing in a debugger does not drop the connection.
            m_timeout = useDebugConnectionTimeout
                            ? TimeSpan.FromMilliseconds(ushort.MaxValue)
                            : TimeSpan.FromMilliseconds(s_sendInterval.TotalMilliseconds*6);

            m_compatibilityCache = compatibilityCache;
            // Subscribes to a static platform event; only Dispose(true) removes the subscription.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }
        /// <summary>
        /// Finalizer, called by garbage collection.
        /// </summary>
        ~ConnectedSocketHandler()
        {
            // Dispose(bool) releases nothing when disposing is false, so the finalizer leaves the
            // socket, echo helper and event subscription as they are.
            Dispose(false);
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Releases any resources held by this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose already released everything, so finalization is skipped.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Releases any resources held by this object.  Subclasses should override this to 
        /// releases any resources specific to the subclass before calling the base implementation.
        /// </summary>
        /// <param name="disposing">true if managed objects should be disposed; otherwise, false.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The guard makes repeated Dispose calls do nothing. m_isDisposed is set first, so
            // CheckDeviceConnection and the disconnect methods, which all test it, stop acting on
            // later dispatcher callbacks.
            if (disposing && !m_isDisposed)
            {
                m_isDisposed = true;
                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                if (m_socket != null)
                {
                    m_socket.Dispose();
                    // Nulled after disposal so UpdateRequestMessage, which checks for a socket,
                    // stops building packets.
                    m_socket = null;
                }
                m_icmpEcho.Dispose();
                Log.Add(Severity.Info, m_logSource, "Disconnected from: {0}", DeviceEndPoint);
            }
        }
        /// <summary>
        /// Completes initialization of this instance.
        /// </summary>
        /// <param name="localInterfaceAddressHint">The local <see cref="IPAddress"/> that may be in use.</param>
        public void Initialize(IPAddress localInterfaceAddressHint)
        {
            // True when any unicast address on any local interface equals the hint. A null hint
            // never matches, because Equals against null returns false, so it falls back to
            // IPAddress.Any.
            var localInterfaceAddressesInUse =
                NetworkInterface
                    .GetAllNetworkInterfaces()
                    .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                    .Select(x => x.Address)
                    .Any(x => x.Equals(localInterfaceAddressHint));
            
            // use the address if we found it, otherwise fall back to the catch all.
            m_localInterfaceAddress = localInterfaceAddressesInUse ? localInterfaceAddressHint : IPAddress.Any;

            // The socket is created only here, so UpdateRequestMessage does nothing before
            // Initialize. This instance receives the socket's read, write and timeout
            // notifications through ISocketNotifications.
            m_socket = new UdpSocket(this, (int)s_socketTimeout.TotalMilliseconds, String.Format(CultureInfo.InvariantCulture, "Connectivity Socket - {0}", DeviceEndPoint));
            // Binds to any local address on a port chosen by the operating system (port 0). That
            // port is the one connection requests ask the device to reply to, and the one compared
            // in OnRead to detect another local application.
            m_socket.Initialize(new IPEndPoint(IPAddress.Any, 0));
        }
        #endregion
        #region Properties

        /// <summary>
        /// Obtains an <see cref="IPEndPoint"/> representing the device.
        /// </summary>
        public IPEndPoint DeviceEndPoint { get; private set; }
        #endregion
        #region Device Management

        /// <summary>
        /// Adds a device this socket handler.
        /// </summary>
        /// <param name="device">A <see cref="IConnectableDevice"/> to add.</param>
        public void Add(IConnectableDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // A device that is already registered is not added twice, but the binding attempt
            // below still runs.
            if (!m_devices.Contains(device))
            {
                Log.Add(Severity.Info, m_logSource, "Adding Device: {0}", device.Info);
                m_devices.Add(device);
            }

            // Binding is only tried while nothing is bound, so adding another matching device
            // never displaces the current one.
            if (m_currentlyConnectedDevice == null)
            {
                TryToConnectDevice();
            }
        }

        /// <summary>
        /// Adds a device this socket handler.
        /// </summary>
        /// <param name="device">A <see cref="IAuxiliaryConnectableDevice"/> to add.</param>
        public void Add(IAuxiliaryConnectableDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // A device that is already registered is not added twice; the binding attempt still
            // runs.
            if (!m_auxiliaryDevices.Contains(device))
            {
                Log.Add(Severity.Info, m_logSource, "Adding Auxiliary Device: {0}", device.Info);
                m_auxiliaryDevices.Add(device);
            }

            // Only tries to bind while no auxiliary device is bound; the match uses the cached
            // type and serial number from the last response.
            if (m_currentlyConnectedAuxiliaryDevice == null)
            {
                TryToConnectAuxiliaryDevice();
            }
        }
        /// <summary>
        /// Removes the specified device from this handler.
        /// </summary>
        /// <param name="device">A <see cref="IConnectableDevice"/> to remove.</param>
        /// <param name="detach">Set to <see langword="true"/> to indicate that this device has been physically disconnected such that attempting to close communication would fail, otherwise set to <see langword="false"/>.</param>
        /// <returns>Returns <see langword="true"/> if the device was found and removed, otherwise <see langword="false"/>.</returns>
        public bool Remove(IConnectableDevice device, bool detach)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            var deviceWasRemoved = false;
            if (m_devices.Contains(device))
            {
                Log.Add(Severity.Info, m_logSource, "Removing device: {0}", device.Info);
                var wasConnected = false;
                // Only the bound device needs disconnecting first; any other registered device is
                // just dropped from the list.
                if (m_currentlyConnectedDevice == device)
                {
                    // say to disconnect the device if the device is not detached
                    DisconnectCurrentDevice("The device is being removed", !detach);
                    wasConnected = true;
                }
                // The device is removed after the disconnect, so the binding attempts below cannot
                // pick the same device again.
                deviceWasRemoved = m_devices.Remove(device);
                if (wasConnected)
                {
                    // notify the UI that we might be able to reconnect to another device
                    lock (m_lock)
                    {
                        if (m_connected)
                        {
                            TryToConnectDevice();
                            TryToConnectAuxiliaryDevice();
                        }
                    }
                }
            }
            return deviceWasRemoved;
        }

        /// <summary>
        /// Removes the specified device from this handler.
        /// </summary>
        /// <param name="device">A <see cref="IAuxiliaryConnectableDevice"/> to remove.</param>
        /// <param name="detach">Set to <see langword="true"/> to indicate that this device has been physically disconnected such that attempting to close communication would fail, otherwise set to <see langword="false"/>.</param>
        /// <returns><see langword="true"/> if the device was found and removed, otherwise <see langword="false"/>.</returns>
        public bool Remove(IAuxiliaryConnectableDevice device, bool detach)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            var deviceWasRemoved = false;
            if (m_auxiliaryDevices.Contains(device))
            {
                Log.Add(Severity.Info, m_logSource, "Removing auxiliary device: {0}", device.Info);
                var wasConnected = false;
                // Only the bound auxiliary device is disconnected; rename is false, so any main
                // device notification uses the current ancillary name.
                if (m_currentlyConnectedAuxiliaryDevice == device)
                {
                    // say to disconnect the device if the device is not detached
                    DisconnectCurrentAuxiliaryDevice("The auxiliary device is being removed", !detach, false);
                    wasConnected = true;
                }
                // Returns false when the device was not registered; no disconnect happens in that
                // case.
                deviceWasRemoved = m_auxiliaryDevices.Remove(device);
                if (wasConnected)
                {
                    // notify the UI that we might be able to reconnect to another device
                    lock (m_lock)
                    {
                        if (m_connected)
                        {
                            TryToConnectDevice();
                            TryToConnectAuxiliaryDevice();
                        }
                    }
                }
            }
            return deviceWasRemoved;
        }
        /// <summary>
        /// Obtains a value indicating whether this socket handler has no devices.
        /// </summary>
        public bool HasNoDevices
        {
            get
            {
                // An auxiliary handler counts only auxiliary devices; handlers of every other
                // connection type count only main devices.
                if(m_connectionType == ConnectionType.Auxiliary)
                {
                    return !m_auxiliaryDevices.Any();
                }
                return !m_devices.Any();
            }
        }
        /// <summary>
        /// Determines whether the specified device is present in the socket handler.
        /// </summary>
        /// <param name="device">The <see cref="IConnectableDevice"/> to search for.</param>
        /// <returns><see langword="true"/> if the device is found, otherwise <see langword="false"/>.</returns>
        public bool ContainsDevice(IConnectableDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            // Uses the list's default equality for the device instance.
            return m_devices.Contains(device);
        }

        /// <summary>
        /// Determines whether the specified device is present in the socket handler.
        /// </summary>
        /// <param name="device">The <see cref="IAuxiliaryConnectableDevice"/> to search for.</param>
        /// <returns><see langword="true"/> if the device is found, otherwise <see langword="false"/>.</returns>
        public bool ContainsDevice(IAuxiliaryConnectableDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            return m_auxiliaryDevices.Contains(device);
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Runs when the platform reports a local address change, which may happen on any thread,
        /// so it only logs and sets state under locks or interlocked operations.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if (m_currentlyConnectedDevice != null)
            {
                Log.Add(Severity.Warning, m_logSource, "Network Address Change detected for device '{0}'", m_currentlyConnectedDevice.Info.ToString());
            }
            if (m_currentlyConnectedAuxiliaryDevice != null)
            {
                Log.Add(Severity.Warning, m_logSource, "Network Address Change detected for auxiliary device '{0}'", m_currentlyConnectedAuxiliaryDevice.Info.ToString());
            }
            // interlock to ensure we update the message after this event
            Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_true);
            // Moving m_lastResponse to now restarts the timeout window, and the flag set above
            // makes the next OnTimeout send rebuild the packet after a fresh route lookup.
            lock (m_timingLock)
            {
                // Force timeout to act on changes quickly
                m_lastResponse = DateTime.UtcNow;
            }
        }
        #endregion
        #region Socket Handling

        /// <summary>
        /// Builds the request packet and asks the socket to send it. When useDiscovery is true it
        /// builds a discovery request with no timeout, no reply address and port 0. Otherwise it
        /// builds a connection request that carries the connection timeout and this socket's local
        /// address and port. Without a local address the packet is cleared, which OnTimeout treats
        /// as needing a rebuild.
        /// </summary>
        private void UpdateRequestMessage(bool useDiscovery)
        {
            if (!m_localInterfaceAddress.Equals(IPAddress.None))
            {
                // Before Initialize, or after Dispose, there is no socket and the existing packet
                // is left as it is.
                if (m_socket != null)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        var request = new DiscoveryRequestMessage();
                        if (useDiscovery)
                        {
                            // Discovery requests ask for information only, so they carry no
                            // timeout and no address to reply to.
                            request.ConnectionTimeout = 0;
                            request.Type = DiscoveryRequestMessageType.Discovery;
                            request.ResponseAddress = IPAddress.None;
                            request.ResponsePort = 0;
                        }
                        else
                        {
                            // Example: with the normal timeout the request carries 3000.
                            request.ConnectionTimeout = (int)m_timeout.TotalMilliseconds;
                            // A Toolset ECU ancillary endpoint is asked for the alternate
                            // connection type instead of the plain connection type.
                            if (m_isToolsetEcuAncillary)
                            {
                                request.Type = DiscoveryRequestMessageType.AlternateConnection;
                            }
                            else
                            {
                                request.Type = DiscoveryRequestMessageType.Connection;
                            }
                            request.ResponseAddress = m_localInterfaceAddress;
                            // This is the OS-chosen port from Initialize; OnRead compares replies
                            // against the same port.
                            request.ResponsePort = m_socket.LocalEndPoint.Port;
                        }
                        var writer = new DordaVio.ByteStreamWriter(stream, m_isLittleEndian);
                        request.Serialize(writer);
                        // The finished bytes replace the previous packet reference in one
                        // assignment; OnWrite reads it once.
                        m_requestMessageBytes = stream.ToArray();
                    }
                    // Stamping the send time makes OnTimeout wait a full send interval before
                    // sending again.
                    m_lastMessageSent = DateTime.UtcNow;
                    // Only requests a write; the bytes are sent when the socket calls OnWrite.
                    m_socket.StartWriting();
                }
            }
            else
            {
                // No route means no reply address, so no packet; OnTimeout rebuilds one once a
                // route is found.
                m_requestMessageBytes = null;
            }
        }
        /// <summary>
        /// Occurs when a connection has been established.
        /// </summary>
        /// <param name="sender">The socket sending the notification.</param>
        public void OnConnect(object sender)
        {

        }
        /// <summary>
        /// Occurs when an error has occurred when attempting to establish a connection.
        /// </summary>
        /// <param name="sender">The socket sending the notification.</param>
        /// <param name="exception">The exception that specifies the error that has occurred.</param>
        public void OnConnectFailed(object sender, SocketException exception)
        {

        }

        /// <summary>
        /// Occurs when a socket has disconnected.
        /// </summary>
        /// <param name="sender">The socket sending the notification.</param>
        public void OnDisconnect(object sender)
        {

        }

        /// <summary>
        /// Occurs when a socket has read.
        /// </summary>
        /// <param name="sender">The socket sending the notification.</param>
        public unsafe void OnRead(object sender)
        {
            // These are set under the lock and then captured by the dispatcher callback below,
            // which reads them later on the dispatcher thread.
            bool ancillaryDeviceNameChanged;
            bool raiseEvent;

            // receive the message from the device:
            var buffer = new byte[s_incomingBufferSize];
            IPEndPoint endpoint;
            int read;
            // Pins the managed buffer so the socket can write into it through a raw pointer.
            fixed (byte* pTemp = &buffer[0])
            {
                read = m_socket.Read(pTemp, 0, buffer.Length, out endpoint);
            }
            // A read of zero or less leaves all state unchanged.
            if (read > 0)
            {
                var discoveryResponse = new DiscoveryResponseMessage();
                using (var stream = new MemoryStream(buffer, 0, buffer.Length))
                {
                    var reader = new DordaVio.ByteStreamReader(stream, m_isLittleEndian);
                    discoveryResponse.Deserialize(reader);
                }

                bool isWaitingForResponse;

                // The flag is read and cleared together under the timing lock, so one send accepts
                // at most one response; anything more that arrives before the next send is logged
                // and ignored.
                lock (m_timingLock)
                {
                    isWaitingForResponse = m_waitingForResponse;
                    m_waitingForResponse = false;
                }

                if (isWaitingForResponse)
                {
                    // We successfully received a valid response. Remember the timestamp
                    // and reset the send timer.
                    var now = DateTime.UtcNow;

                    // Every record kind is optional: FirstOrDefault gives null when a kind is
                    // missing, and only the first record of each kind is used.
                    var protocolInfo =
                        discoveryResponse.Records.OfType<ChpProtocolInfoRecord>().FirstOrDefault();

                    var versionInfo =
                        discoveryResponse.Records.OfType<ChpProtocolVersionInfoRecord>().FirstOrDefault();

                    var variantInfo =
                        discoveryResponse.Records.OfType<ChpProtocolVariantInfoRecord>().FirstOrDefault();

                    var ancillaryRecord =
                        discoveryResponse.Records.OfType<AncillaryDeviceRecord>().FirstOrDefault();

                    var auxiliaryRecord =
                        discoveryResponse.Records.OfType<ChpProtocolAlternateDataSetCommunicationInfoRecord>().
                            FirstOrDefault();

                    var extendedDeviceInfo =
                        discoveryResponse.Records.OfType<ExtendedDeviceInfoRecord>().FirstOrDefault();

                    var serialNumberInfo =
                        discoveryResponse.Records.OfType<SerialNumberRecord>().FirstOrDefault();

                    var toolsetECUResetRecord =
                        discoveryResponse.Records.OfType<ToolsetECUResetRecord>().FirstOrDefault();

                    // Each component record becomes a DeviceComponent whose description drops a
                    // leading copy of the name. Example: name "soft" with description "soft 1.2"
                    // gives description "1.2"; the version is built from the major, minor, build
                    // and patch numbers.
                    var componentVersions =
                        new HashSet<DeviceComponent>(
                            discoveryResponse.Records.OfType<ComponentVersionRecord>().
                            Select(component =>
                                {
                                    // arguably this isn't the nicest way to do this, but we don't want to pollute the 
                                    // component name with the major, minor, build versions as that means the filenames get
                                    // garbled, e.g "soft_1_1_0_0.bin" instead of just "soft.bin"
                                    var versionDescription = component.Description;
                                    // Ordinal comparison, so the prefix must match exactly, case
                                    // included.
                                    if (versionDescription.StartsWith(component.Name, StringComparison.Ordinal))
                                    {
                                        versionDescription = versionDescription.Substring(component.Name.Length).Trim();
                                    }
                                    return new DeviceComponent(
                                        component.Name, 
                                        versionDescription,
                                        new Version(
                                            component.MajorVersion, 
                                            component.MinorVersion, 
                                            component.BuildVersion, 
                                            component.PatchVersion));
                                }),
                            s_componentVersionComparer);

                    var mainDeviceDetected = false;
                    var ancillaryDeviceDetected = false;
                    var auxiliaryDeviceDetected = false;
                    raiseEvent = false;
                    ancillaryDeviceNameChanged = false;

                    // Every cached field changes under m_lock, so CheckDeviceConnection, which
                    // holds the same lock, never sees a half-applied response.
                    lock (m_lock)
                    {
                        // A protocol info record means the main device itself replied.
                        if (protocolInfo != null)
                        {
                            var connectedAddress = protocolInfo.ConnectedAddress;
                            // Another reported address means another machine holds the connection.
                            // The same address on another port means another application on this
                            // machine holds it. Example: local socket port 5000 and reported port
                            // 6000 with our address gives a different port of true and a different
                            // machine of false.
                            var isConnectedToADifferentMachine = !connectedAddress.Equals(m_localInterfaceAddress);
                            m_isConnectedToADifferentPort = !isConnectedToADifferentMachine && protocolInfo.ConnectedPort != m_socket.LocalEndPoint.Port;

                            UpdateConnectedMachineName(connectedAddress, isConnectedToADifferentMachine);

                            // A reported Any address means the device holds no connection. Unless
                            // the handler only monitors, it falls back to asking for a connection
                            // and marks itself disconnected.
                            if (!m_onlyMonitorDevice &&
                                (connectedAddress == null ||
                                connectedAddress.Equals(IPAddress.Any)))
                            {
                                // the device does not think that we are connected.
                                // so we mark the state such that we attempt to periodically reconnect.
                                Interlocked.Exchange(ref m_expectingReset, s_false);
                                // Builds and sends a connection request at once instead of waiting
                                // for the next send interval; clearing m_expectingReset first
                                // stops OnTimeout from turning it back into a discovery request.
                                UpdateRequestMessage(false);
                                // Logs once per change of reported address, since the address is
                                // stored after logging.
                                if (m_previousConnectedAddress != null && !m_previousConnectedAddress.Equals(connectedAddress))
                                {
                                    m_previousConnectedAddress = connectedAddress;
                                    m_previousConnectedPort = protocolInfo.ConnectedPort;
                                    Log.Add(Severity.Info, m_logSource, "Disconnect pending (device does not think we are connected)");
                                }
                                m_connected = false;
                                raiseEvent = true;
                            }
                            else
                            {
                                // The device reports a holder while local state says disconnected,
                                // so this is treated as a new connection that
                                // CheckDeviceConnection will bind.
                                if (!m_connected)
                                {
                                    // the device thinks we are connected, yet our state thinks we are not connected. So we should probably connect.
                                    m_connected = true;
                                    m_previousConnectedAddress = connectedAddress;
                                    if (!m_onlyMonitorDevice)
                                    {
                                        Log.Add(Severity.Info, m_logSource, "Reconnect pending (new connection)");
                                    }
                                    else
                                    {
                                        Log.Add(Severity.Info, m_logSource, "Monitoring pending (new discovery)");
                                    }
                                    raiseEvent = true;
                                }
                                // A change of holder port also triggers a reconnect, so the device
                                // details are pushed again.
                                if (m_previousConnectedPort != protocolInfo.ConnectedPort)
                                {
                                    // the device currently thinks we are connected, but on a different port to our prescribed one and this is not normal behaviour.
                                    // so we should probably try to connect again.
                                    m_previousConnectedPort = protocolInfo.ConnectedPort;
                                    if (!m_onlyMonitorDevice)
                                    {
                                        Log.Add(Severity.Info, m_logSource, "Reconnect pending (connected port changed)");
                                    }
                                    else
                                    {
                                        Log.Add(Severity.Info, m_logSource, "Monitoring pending (connected port changed)");
                                    }
                                    raiseEvent = true;
                                }

                                // Each processor compares fields with the cached copies and sets
                                // raiseEvent on any difference. The order matters:
                                // ProcessExtendedDeviceInfoRecord reads m_oSPort, which
                                // ProcessChpInfoRecord has just written.
                                ProcessChpInfoRecord(protocolInfo, ref raiseEvent);
                                ProcessChpVariantRecord(variantInfo, ref raiseEvent);
                                ProcessChpVersionRecord(versionInfo, ref raiseEvent);
                                ProcessExtendedDeviceInfoRecord(extendedDeviceInfo, true, ref raiseEvent);
                                // Set only in this branch, so a main record reporting no
                                // connection leaves the main device undetected.
                                mainDeviceDetected = true;
                            }
                        }

                        // An ancillary record means an ancillary or auxiliary device replied on
                        // behalf of a host device.
                        if (ancillaryRecord != null)
                        {
                            var connectedAddress = ancillaryRecord.ConnectedAddress;
                            var isConnectedToADifferentMachine = !connectedAddress.Equals(m_localInterfaceAddress);
                            m_isConnectedToADifferentPort = !isConnectedToADifferentMachine && ancillaryRecord.ConnectedPort != m_socket.LocalEndPoint.Port;

                            UpdateConnectedMachineName(connectedAddress, isConnectedToADifferentMachine);

                            // Unlike the main record, an ancillary record marks the link connected
                            // whatever address it reports.
                            if (!m_connected)
                            {
                                // we think we are not connected, but we are.
                                m_connected = true;
                                if (!m_onlyMonitorDevice)
                                {
                                    Log.Add(Severity.Info, m_logSource, "Reconnect pending (new ancillary connection)");
                                }
                                else
                                {
                                    Log.Add(Severity.Info, m_logSource, "Monitoring pending (new ancillary discovery)");
                                }

                                raiseEvent = true;
                            }

                            if (m_previousConnectedAncilliaryPort != ancillaryRecord.ConnectedPort)
                            {
                                // device thinks we are connected, but on a different port to our prescribed one and this is not normal behaviour.
                                m_previousConnectedAncilliaryPort = ancillaryRecord.ConnectedPort;
                                if (!m_onlyMonitorDevice)
                                {
                                    Log.Add(Severity.Info, m_logSource, "Reconnect pending (connected ancillary port changed)");
                                }
                                else
                                {
                                    Log.Add(Severity.Info, m_logSource, "Monitoring pending (connected ancillary port changed)");
                                }
                                raiseEvent = true;
                            }

                            // ProcessAncillaryRecord sets m_ancillaryCommandPort before
                            // ProcessExtendedDeviceInfoRecord tests it, so the capability flags
                            // are judged against the new port.
                            ProcessAncillaryRecord(ancillaryRecord, toolsetECUResetRecord, ref raiseEvent, ref ancillaryDeviceNameChanged);
                            ProcessAlternateDataSetRecord(auxiliaryRecord, ref raiseEvent);
                            ProcessExtendedDeviceInfoRecord(extendedDeviceInfo, false, ref raiseEvent);
                            ProcessSerialNumberInfoRecord(serialNumberInfo, ref raiseEvent);

                            // The functionality flag decides whether this ancillary record
                            // describes an auxiliary device or a plain ancillary device; exactly
                            // one of the two is flagged.
                            if (extendedDeviceInfo != null &&
                                extendedDeviceInfo.Functionality.
                                HasFlag(DeviceFunctionalities.AuxiliaryDevice))
                            {
                                // Check if auxiliary device is attempting to connect
                                auxiliaryDeviceDetected = true;
                            }
                            else
                            {
                                ancillaryDeviceDetected = true;
                            }
                        }

                        // A null cache, which happens on the first response, or any difference in
                        // the set replaces the cached components and counts as a change.
                        if (m_componentVersions == null ||
                            !s_componentsComparer.Equals(m_componentVersions, componentVersions))
                        {
                            m_componentVersions = componentVersions;

                            Log.Add(Severity.Info, m_logSource, "Reconnect pending (component versions changed)");
                            raiseEvent = true;
                        }

                        // The flags are replaced rather than merged, so a response that lacks a
                        // record kind clears that kind's flag.
                        m_mainDeviceDetected = mainDeviceDetected;
                        m_ancillaryDeviceDetected = ancillaryDeviceDetected;
                        m_auxiliaryDeviceDetected = auxiliaryDeviceDetected;

                        // m_changed stays set until CheckDeviceConnection handles it, even if
                        // later responses report no difference.
                        if (raiseEvent)
                        {
                            m_changed = true;
                        }
                    }

                    // The follow-up runs later on the dispatcher thread and outside m_lock. The
                    // rename disconnect runs before CheckDeviceConnection, so the auxiliary device
                    // is released under its old name before binding is retried.
                    if (ancillaryDeviceNameChanged || raiseEvent)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                            new Action(
                                () =>
                                {
                                    if (ancillaryDeviceNameChanged)
                                    {
                                        // disconnect and reattach auxiliary device so they rename and the device can update their associations
                                        DisconnectCurrentAuxiliaryDevice(
                                            "The auxiliary device name has changed", 
                                            true, 
                                            true);
                                    }
                                    if (raiseEvent)
                                    {
                                        CheckDeviceConnection();
                                    }
                                }));
                    }

                    // The response time is recorded after processing; ResetConnectionOnTimeout
                    // measures the timeout from this value.
                    lock (m_timingLock)
                    {
                        m_lastResponse = now;
                    }

                    // Re-arms the one-time timeout warning now that the device has answered.
                    m_sentTimeoutMessage = false;
                }
                else
                {
                    // Reached when no send is outstanding, for example after a disconnect cleared
                    // m_waitingForResponse.
                    Log.Add(Severity.Info, m_logSource, "{0} Ignoring discovery response (no response expected)", DeviceEndPoint);
                }
            }

        }

        /// <summary>
        /// Keeps m_connectedMachineName in step with the reported holder address and resolves only
        /// when that address changes. It becomes null when this machine holds the connection, the
        /// DNS host name for another machine, the address text if the lookup throws, or a resource
        /// text for Any or None.
        /// </summary>
        private void UpdateConnectedMachineName(IPAddress currentConnectedAddress, bool isConnectedToADifferentMachine)
        {
            if (!currentConnectedAddress.Equals(m_connectedMachineAddress))
            {
                m_connectedMachineAddress = currentConnectedAddress;
                if (isConnectedToADifferentMachine)
                {
                    if (!currentConnectedAddress.Equals(IPAddress.Any) && !currentConnectedAddress.Equals(IPAddress.None))
                    {
                        try
                        {
                            // The reverse lookup runs synchronously inside OnRead while m_lock is
                            // held; it only runs when the holder address changes.
                            var hostEntry = Dns.GetHostEntry(currentConnectedAddress);
                            m_connectedMachineName = hostEntry.HostName;
                        }
                        catch (Exception e)
                        {
                            // The exception is helpful, but we can still continue if we hit it.
                            Log.Add(Severity.Error, m_logSource, "Exception thrown obtaining machine name, using IP address instead.");
                            Log.Add(m_logSource, e);
                            // The fallback still yields a non-empty name, so ConnectDevice still
                            // treats the device as held by another machine.
                            m_connectedMachineName = currentConnectedAddress.ToString();
                        }
                    }
                    else
                    {
                        // Any or None reported for another holder gives the timed-out resource
                        // text instead of a name.
                        m_connectedMachineName = Resources.ConnectionTimedOut;
                    }
                }
                else
                {
                    m_connectedMachineName = null;
                }
            }
        }

        /// <summary>
        /// A missing record counts as three empty strings, so losing the record after versions were
        /// known is also a change. Each differing field is cached, logged and flagged on its own.
        /// </summary>
        private void ProcessChpVersionRecord(ChpProtocolVersionInfoRecord versionRecord, ref bool raiseEvent)
        {
            var bootVersion = String.Empty;
            var osVersion = String.Empty;
            var applicationVersion = String.Empty;

            if (versionRecord != null)
            {
                bootVersion = versionRecord.BootVersion;
                osVersion = versionRecord.OSVersion;
                applicationVersion = versionRecord.ApplicationVersion;
            }

            if (m_bootVersion != bootVersion)
            {
                m_bootVersion = bootVersion;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (boot version changed)");
                raiseEvent = true;
            }
            if (m_osVersion != osVersion)
            {
                m_osVersion = osVersion;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (OS version changed)");
                raiseEvent = true;
            }
            if (m_applicationVersion != applicationVersion)
            {
                m_applicationVersion = applicationVersion;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (application version changed)");
                raiseEvent = true;
            }
        }

        /// <summary>
        /// Tracks whether variants are supported and which variant is reported. A missing record
        /// sets support to false and the name to null, so dropping from variant "A" to no record
        /// raises two changes.
        /// </summary>
        private void ProcessChpVariantRecord(ChpProtocolVariantInfoRecord variantRecord, ref bool raiseEvent)
        {
            string variant = null;
            if (variantRecord != null)
            {
                if (!m_supportsVariants)
                {
                    m_supportsVariants = true;
                    Log.Add(Severity.Info, m_logSource, "Reconnect pending (variants now supported)");
                    raiseEvent = true;
                }
                variant = variantRecord.Variant;
            }
            else
            {
                if (m_supportsVariants)
                {
                    m_supportsVariants = false;
                    Log.Add(Severity.Info, m_logSource, "Reconnect pending (variants no longer supported)");
                    raiseEvent = true;
                }
            }
            // Plain string equality, so null and an empty name count as different.
            if (m_variantName != variant)
            {
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (variant name changed from '{0}' to '{1}')", m_variantName, variant);
                m_variantName = variant;
                raiseEvent = true;
            }
        }

        /// <summary>
        /// Caches the main device's OS port, firmware and metafile names, metafile version, device
        /// name, setup GUID and serial number, setting raiseEvent for each change. While the device
        /// reports the firmware-update name, only the port, GUID and serial number are updated.
        /// </summary>
        private void ProcessChpInfoRecord(ChpProtocolInfoRecord record,
                                                        ref bool raiseEvent)
        {
            if (m_oSPort != record.OSPort)
            {
                m_oSPort = record.OSPort;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (OS port changed)");
                raiseEvent = true;
            }
            if (record.DeviceName != s_hardwareUpdateDeviceName)
            {
                // Any name other than the update name ends the update state, so the update message
                // can be logged again next time.
                m_firmwareUpdateInProgress = false;
                // An invalid metafile name leaves the firmware name, metafile name and metafile
                // version as they were, while the device name still updates.
                if (record.IsValidMetafileName)
                {
                    if (m_mainDeviceFirmwareName != record.MetafileName)
                    {
                        // main device firmware name should be the same as the compatible 
                        // (lowest common denominator) metafile in most cases, except in the case
                        // where firmware has been installed into a compatible unit that is running
                        // different (i.e. down-levelled) firmware.
                        m_mainDeviceFirmwareName = record.MetafileName;
                        Log.Add(Severity.Info, m_logSource, "Reconnect pending (firmware name changed)");
                        raiseEvent = true;
                    }

                    // if cached compatibility metafile list does not contain this file, then
                    // perform a search for suitable names.
                    var compatibleMetafileName = m_compatibilityCache.ObtainCompatibleMetafileName(record.MetafileName);
                    if (m_mainDeviceMetafileName != compatibleMetafileName)
                    {
                        m_mainDeviceMetafileName = compatibleMetafileName;
                        Log.Add(Severity.Info, m_logSource, "Reconnect pending (metafile name changed)");
                        raiseEvent = true;
                    }
                    if (m_metafileVersion != record.MetafileVersion)
                    {
                        m_metafileVersion = record.MetafileVersion;
                        Log.Add(Severity.Info,  m_logSource, "Reconnect pending (metafile version changed)");
                        raiseEvent = true;
                    }
                }

                if (m_deviceName != record.DeviceName)
                {
                    m_deviceName = record.DeviceName;
                    Log.Add(Severity.Info, m_logSource, "Reconnect pending (device name changed)");
                    raiseEvent = true;
                }
            }
            else
            {
                // don't update the firmware name, because we are doing a firmware update
                if (!m_firmwareUpdateInProgress)
                {
                    m_firmwareUpdateInProgress = true;
                    Log.Add(Severity.Info, m_logSource, "Reconnect pending (firmware update)");
                }
            }
            // The setup GUID and serial number update even during a firmware update.
            if (m_setupIdentifier != record.SetupGuid)
            {
                m_setupIdentifier = record.SetupGuid;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (setup identifier changed)");
                raiseEvent = true;
            }
            if (m_mainDeviceSerialNumber != record.SerialNumber)
            {
                m_mainDeviceSerialNumber = record.SerialNumber;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (serial number changed)");
                raiseEvent = true;
            }
        }

        /// <summary>
        /// For a Toolset ECU ancillary with a reset record, the command port comes from the reset
        /// record, and a nonzero port with a named ancillary marks a setup send request as needed.
        /// Otherwise the ancillary record's own port is used and the flag is cleared. Example: a
        /// reset record with port 0 gives port 0, so ConnectDevice skips association.
        /// </summary>
        private void ProcessAncillaryRecord(AncillaryDeviceRecord ancillaryRecord, ToolsetECUResetRecord toolsetECUResetRecord, ref bool raiseEvent, ref bool ancillaryDeviceNameChanged)
        {
            int ancillaryRecordCommandPort;
            if (m_isToolsetEcuAncillary && toolsetECUResetRecord != null)
            {
                ancillaryRecordCommandPort = toolsetECUResetRecord.CommandPort;
                if (ancillaryRecordCommandPort != 0 && ancillaryRecord.Name != null)
                {
                    // there is a pending reset, we need the Toolset ECU to know about us
                    // before we try to associate, otherwise it won't allow us.
                    m_ancillaryRequiresSetupSendRequest = true;
                }
                else
                {
                    m_ancillaryRequiresSetupSendRequest = false;
                }
            }
            else
            {
                ancillaryRecordCommandPort = ancillaryRecord.CommandPort;
                m_ancillaryRequiresSetupSendRequest = false;
            }

            // A port change alone triggers a reconnect, so association moves to the new port.
            if (m_ancillaryCommandPort != ancillaryRecordCommandPort)
            {
                m_ancillaryCommandPort = ancillaryRecordCommandPort;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (ancillary command port changed)");
                raiseEvent = true;
            }
            if (m_ancillaryDeviceName != ancillaryRecord.Name)
            {
                // remove this ancillary device as requiring a SetupSendRequest, in case it was requiring one for its old name.
                // Otherwise it will always require one for it's old name, which we can't respond to.
                // Only remove it if we are connected, in case connection details change in the mean time.
                m_currentlyConnectedDevice?.AncillariesRequiringSetupSendRequest.Remove(m_ancillaryDeviceName);

                // Store the old name, as we need to disconnect it with the device later.
                m_ancillaryDevicePreviousName = m_ancillaryDeviceName;

                // The name is replaced only after the bound device's setup list entry and the
                // previous name have been dealt with above.
                m_ancillaryDeviceName = ancillaryRecord.Name;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (ancillary device name changed)");
                raiseEvent = true;
                // Makes OnRead's dispatcher callback disconnect the auxiliary device with rename
                // set, so the host drops the association made under the old name.
                ancillaryDeviceNameChanged = true;
            }

            // if cached compatibility metafile list does not contain this file, then
            // perform a search for suitable names.
            var compatibleMetafileName = m_compatibilityCache.ObtainCompatibleMetafileName(ancillaryRecord.ChpDeviceName);
            // This shares m_mainDeviceMetafileName with the main record handler, so the
            // ancillary's reported device name decides which registered main device matches.
            if (m_mainDeviceMetafileName != compatibleMetafileName)
            {
                m_mainDeviceMetafileName = compatibleMetafileName;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (ancillary chp device name changed)");
                raiseEvent = true;
            }
            // The host's serial number from the ancillary record drives main device matching in
            // the same way as a main record.
            if (m_mainDeviceSerialNumber != ancillaryRecord.ChpSerialNumber)
            {
                m_mainDeviceSerialNumber = ancillaryRecord.ChpSerialNumber;
                Log.Add(Severity.Info, m_logSource, "Reconnect pending (ancillary chp serial number changed)");
                raiseEvent = true;
            }
        }

        /// <summary>
        /// A missing record leaves the cached alternate data set port unchanged; a new port sets
        /// raiseEvent without logging.
        /// </summary>
        private void ProcessAlternateDataSetRecord(ChpProtocolAlternateDataSetCommunicationInfoRecord alternateDataSetRecord, ref bool raiseEvent)
        {
            if (alternateDataSetRecord != null)
            {
                var port = alternateDataSetRecord.Port;
                if (port != m_ancillaryAlternateDataSetPort)
                {
                    m_ancillaryAlternateDataSetPort = port;
                    raiseEvent = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the capability flags from the record's editable fields, but only while the
        /// relevant port is nonzero: m_oSPort for the main device and m_ancillaryCommandPort
        /// otherwise. With port 0 all three flags are false. A missing record leaves the flags and
        /// type unchanged.
        /// </summary>
        private void ProcessExtendedDeviceInfoRecord(ExtendedDeviceInfoRecord extendedDeviceInfoRecord,
                                                                  bool isMainDevice,
                                                                  ref bool raiseEvent)
        {
            if (extendedDeviceInfoRecord != null)
            {
                var supportsRenaming = false;
                var supportsNetworkAddressChange = false;
                var supportsAssociation = false;

                if ((isMainDevice && m_oSPort != 0) ||
                    (!isMainDevice && m_ancillaryCommandPort != 0))
                {
                    // Check if device supports renaming
                    supportsRenaming =
                        extendedDeviceInfoRecord.
                            Fields.HasFlag(EditableDeviceProperties.Name);

                    // Check if device supports network address change
                    supportsNetworkAddressChange =
                        extendedDeviceInfoRecord.
                            Fields.HasFlag(EditableDeviceProperties.Network);

                    // Check if device supports association
                    supportsAssociation =
                        extendedDeviceInfoRecord.
                            Fields.HasFlag(EditableDeviceProperties.Association);
                }

                string type;
                // Without a reported type, renaming is turned off and the device or ancillary name
                // stands in as the type.
                if (String.IsNullOrEmpty(extendedDeviceInfoRecord.DeviceType))
                {
                    if (supportsRenaming)
                    {
                        // disable rename because we don't have a type
                        supportsRenaming = false;

                        if (!m_loggedDisablingRename)
                        {
                            Log.Add(Severity.Error, m_logSource, "Disabling rename: Device reports that it supports renaming, but has not provided a device type.");
                            m_loggedDisablingRename = true;
                        }
                    }

                    // use metafile name instead
                    type = isMainDevice
                               ? m_deviceName
                               : m_ancillaryDeviceName;
                }
                else
                {
                    type = extendedDeviceInfoRecord.DeviceType;
                }

                // Re-arms the one-time rename warning once a record supports renaming again.
                if (supportsRenaming && m_loggedDisablingRename)
                {
                    m_loggedDisablingRename = false;
                }

                // Each flag that flips sets raiseEvent so CheckDeviceConnection pushes the new
                // capabilities.
                if (m_supportsRenaming != supportsRenaming)
                {
                    m_supportsRenaming = supportsRenaming;
                    raiseEvent = true;
                }
                
                if(m_supportsNetworkAddressChange != supportsNetworkAddressChange)
                {
                    m_supportsNetworkAddressChange = supportsNetworkAddressChange;
                    raiseEvent = true;
                }

                if (m_supportsAssociation != supportsAssociation)
                {
                    m_supportsAssociation = supportsAssociation;
                    raiseEvent = true;
                }

                // The type is cached only for ancillary-side records; matching compares it with
                // auxiliary keys' DeviceName.
                if(!isMainDevice && m_auxiliaryDeviceType != type)
                {
                    m_auxiliaryDeviceType = type;
                    raiseEvent = true;
                }
            }
        }

        /// <summary>
        /// Tracks both the presence and the value of the auxiliary serial number. Presence matters
        /// because matching compares against null when no record arrived, so losing the record
        /// counts as a change.
        /// </summary>
        private void ProcessSerialNumberInfoRecord(SerialNumberRecord serialNumberInfoRecord,
                                                                  ref bool raiseEvent)
        {
            if (serialNumberInfoRecord != null)
            {
                if (m_auxiliaryDeviceSerialNumber != serialNumberInfoRecord.SerialNumber)
                {
                    m_auxiliaryDeviceSerialNumber = serialNumberInfoRecord.SerialNumber;
                    raiseEvent = true;
                }

                m_auxiliaryDeviceSerialNumberDetected = true;
            }
            else
            {
                if (m_auxiliaryDeviceSerialNumberDetected)
                {
                    m_auxiliaryDeviceSerialNumberDetected = false;
                    raiseEvent = true;
                }
            }
        }

        /// <summary>
        /// Occurs when a socket has written.
        /// </summary>
        /// <param name="sender">The socket sending the notification.</param>
        public unsafe void OnWrite(object sender)
        {
            // Reads the packet reference once, so a rebuild on another thread cannot change the
            // array between the null check and the send.
            var requestMessageBytes = m_requestMessageBytes;
            if (requestMessageBytes != null)
            {
                try
                {
                    // Pins the packet array so the socket can read it through a raw pointer.
                    fixed (byte* pTemp = &requestMessageBytes[0])
                    {
                        m_socket.Write(pTemp, 0, requestMessageBytes.Length, DeviceEndPoint);
                    }
                    // A successful write resets the retry count, so the next failure is logged
                    // again.
                    m_sentMessageRetryCount = 0;
                    // we have now sent another packet but haven't received a response
                    lock (m_timingLock)
                    {
                        // Arms OnRead to accept exactly one response to this packet.
                        m_waitingForResponse = true;
                    }
                }
                catch (SocketException sex)
                {
                    // the user has to correct the error, we can't fix this, so send error message.
                    if (m_sentMessageRetryCount == 0)
                    {
                        // Logs only the first failure of a run, so repeated retries do not flood
                        // the log.
                        Log.Add(Severity.Error, m_logSource, "Socket error sending connectivity message to '{0}' ({1})", m_localInterfaceAddress, sex.Message);
                    }
                    // check for error that means user has to fix the issue.
                    if (sex.IsTerminalSocketError)
                    {
                        // When using the term 'Interrupt' this doesn't mean Thread.Interrupt(), but Windows Network 'Interrupted' error,
                        // as in Winsock Error Code: 10004, Message: A blocking operation was interrupted by a call to WSACancelBlockingCall, this will
                        // sometimes occur when IP Addresses are changed, so we don't want to send the error every half second, simply
                        // check again to see if we should be trying to update our IP address.

                        // Do nothing to set up resending - if the IP Address changes, or user has to fix the issue.
                        // This is because a terminal socket error is generally fixed by the user, such as
                        // interrupted connections, denied permissions, incorrect version or unreachable network,
                        // configuring a network interface, plugging in a network cable or plugging in the device
                        // (physical issues), or using a different IP address.
                    }
                    else
                    {
                        // retry
                        m_sentMessageRetryCount++;
                        // Non-terminal errors retry while the count stays below 10, that is up to
                        // nine retries. After that a critical message is logged and retrying stops
                        // until a later OnTimeout send.
                        if (m_sentMessageRetryCount < s_maxRetries)
                        {
                            // sleep thread to allow network to return to normal before trying again.
                            Thread.Sleep(s_maxRetries);
                            Log.Add(Severity.Error, m_logSource, "Attempting to resend connectivity message. Retry #{0}", m_sentMessageRetryCount);
                            // Requests another write, which calls OnWrite again with the same
                            // packet.
                            m_socket.StartWriting();
                        }
                        else
                        {
                            Log.Add(Severity.Critical, m_logSource, "Failed to send connectivity message.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks a reset as expected only while a main record was the last thing detected, so a
        /// host-only reset flag from an ancillary response is ignored. OnTimeout then sends
        /// discovery requests on every tick until a response clears the flag.
        /// </summary>
        private void m_currentlyConnectedDevice_IsResetPendingChanged(object sender, EventArgs e)
        {
            lock (m_lock)
            {
                if (m_mainDeviceDetected)
                {
                    Interlocked.Exchange(ref m_expectingReset, s_true);
                }
            }
        }



        /// <summary>
        /// Notifies that a period of time for unidirectional socket operation has elapsed.
        /// </summary>
        /// <param name="sender">The socket sending the notification.</param>
        public void OnTimeout(object sender)
        {
            // Runs on each socket timeout notification. It decides whether to send or rebuild the
            // request, refreshes the local route, disconnects devices when no route exists, and
            // then checks for a response timeout.
            var now = DateTime.UtcNow;
            var lastMessageSent = m_lastMessageSent;
            // CompareExchange with the same comparand and value is an atomic read that never
            // changes the field.
            var getNewThreeTuple = Interlocked.CompareExchange(ref m_expectingReset, s_false, s_false) == s_true;

            DateTime lastResponse;
            lock (m_timingLock)
            {
                // Copied under the timing lock so the timeout check below uses one consistent
                // value.
                lastResponse = m_lastResponse;
            }
            
            // trigger periodic messages if:
            if (getNewThreeTuple ||
                // 1) this is our first message (typically) or if we are attempting to manually reconnect, or
                m_requestMessageBytes == null ||
                // 2) the send interval has elapsed
                now - lastMessageSent > s_sendInterval)
            {
                // In the case where the IP address changes (i.e. machine disconnected), the state of the application is undefined.
                // So we just disconnect the device.
                var checkIP = Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_false) == s_true;

                // valid becomes true only when the route lookup finds a different local address,
                // which forces a rebuild with the new reply address.
                var valid = false;
                IPAddress localInterfaceAddress;
                // Asks which local address routes to the device; this runs on every send decision,
                // not only after network changes.
                if (EthernetAdapter.GetLocalAddressForDestination(DeviceEndPoint.Address, out localInterfaceAddress))
                {
                    m_sentFailedToObtainIPMessage = false;
                    if (!localInterfaceAddress.Equals(m_localInterfaceAddress))
                    {
                        valid = true;
                        m_localInterfaceAddress = localInterfaceAddress;
                        Log.Add(Severity.Info, m_logSource, "Updated local IP Address for device to'{0}'", m_localInterfaceAddress);
                    }
                }
                else if(!m_sentFailedToObtainIPMessage)
                {
                    // Logs on the first failure of a run and sets the address to None then; later
                    // failures keep None without logging again.
                    Log.Add(Severity.Info, m_logSource, "Failed to obtain local IP Address for device - using '{0}'.", IPAddress.None);
                    m_localInterfaceAddress = IPAddress.None;
                    m_sentFailedToObtainIPMessage = true;
                }

                // Without a local address all detection state is cleared and bound devices are
                // disconnected on the dispatcher thread. The locked block runs first so only one
                // change is reported.
                if (m_localInterfaceAddress.Equals(IPAddress.None))
                {
                    lock (m_lock)
                    {
                        // IP Address changed to something weird, so make sure device info says disconnected.
                        // do this first, so that it only sends one network address change message
                        m_connected = false;
                        m_mainDeviceDetected = false;
                        m_ancillaryDeviceDetected = false;
                        m_auxiliaryDeviceDetected = false;
                        m_changed = true;
                    }
                    if(m_currentlyConnectedDevice != null)
                    {
                        Log.Add(Severity.Warning, m_logSource, "'{0}' Device no longer reachable", m_currentlyConnectedDevice.Info.ToString());
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                            new Action(
                                () =>
                                    {
                                        DisconnectCurrentDevice("The device is no longer reachable", true);
                                    }));
                    }
                    if (m_currentlyConnectedAuxiliaryDevice != null)
                    {
                        Log.Add(Severity.Warning, m_logSource, "'{0}' Auxiliary device no longer reachable", m_currentlyConnectedAuxiliaryDevice.Info.ToString());
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                            new Action(
                                () =>
                                {
                                    DisconnectCurrentAuxiliaryDevice("The auxiliary device is no longer reachable", true, false);
                                }));
                    }
                }
                // Stamped before sending, so the next send waits a full 500 ms from this decision.
                m_lastMessageSent = now;
                // Rebuilds when a network change was flagged, the route changed, a reset is
                // expected or no packet exists; otherwise the existing bytes are resent.
                // Monitoring handlers and expected resets build discovery requests, and all others
                // build connection requests.
                if ((checkIP || valid) || (getNewThreeTuple || m_requestMessageBytes == null))
                {
                    // recreate data packet
                    UpdateRequestMessage(getNewThreeTuple || m_onlyMonitorDevice);
                }
                else
                {
                    // resend the packet and wait for a response
                    m_socket.StartWriting();
                }
            }

            // The timeout check runs on every notification, not only on ticks that send.
            ResetConnectionOnTimeout(now, lastMessageSent, lastResponse);
        }

        /// <summary>
        /// Example with a 3000 ms timeout: a last response at 10.000 s and now at 13.100 s means
        /// the link is lost, so the state is cleared and m_changed set. m_lastResponse is then set
        /// to now, so the next loss cannot be reported for another 3000 ms.
        /// </summary>
        private void ResetConnectionOnTimeout(DateTime now, DateTime lastMessageSent, DateTime lastResponse)
        {
            if (now - lastResponse > m_timeout)
            {
                lock(m_lock)
                {
                    m_connected = false;
                    m_mainDeviceDetected = false;
                    m_ancillaryDeviceDetected = false;
                    m_auxiliaryDeviceDetected = false;
                    m_changed = true;
                }
                // The name is used only for the log; the main device is preferred over the
                // auxiliary one.
                string deviceName = null;
                if(m_currentlyConnectedDevice != null)
                {
                    deviceName = m_currentlyConnectedDevice.Info.ToString();
                }
                else if(m_currentlyConnectedAuxiliaryDevice != null)
                {
                    deviceName = m_currentlyConnectedAuxiliaryDevice.Info.ToString();
                }
                // With no bound device nothing needs disconnecting, so no dispatcher call is
                // queued; m_changed stays set for the next CheckDeviceConnection.
                if (deviceName != null)
                {
                    if (!m_sentTimeoutMessage)
                    {
                        // This can cause a lot of logging when the device/deviceEmulator is being debugged and as such only occurs once.
                        Log.Add(Severity.Warning, m_logSource, "'{0}' Timed out {1}ms after last response ({2}) - Last message sent: {3}", deviceName, m_timeout.TotalMilliseconds, lastResponse.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture), lastMessageSent.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture));
                        // Suppresses further timeout warnings until OnRead handles a response.
                        m_sentTimeoutMessage = true;
                    }
                    // only attempt to disconnect or connect while connected
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(CheckDeviceConnection));
                }

                lock (m_timingLock)
                {
                    // Don't update the last time we sent the message,
                    // - Otherwise we could risk attempting to react to the device response too late.
                    m_lastResponse = now;
                }
            }
        }
        #endregion
        #region Device Connection

        /// <summary>
        /// Runs on the dispatcher thread and applies cached state only while m_changed is set.
        /// While connected, a bound main device that still matches the metafile and serial is
        /// reconnected with fresh details, otherwise it is disconnected; the auxiliary device is
        /// treated the same way by type and serial. Empty slots then try to bind. While not
        /// connected, only the device kind this handler serves is disconnected.
        /// </summary>
        private void CheckDeviceConnection()
        {
            if (!m_isDisposed)
            {
                lock (m_lock)
                {
                    if (m_changed)
                    {
                        if (m_connected)
                        {
                            if (m_currentlyConnectedDevice != null)
                            {
                                var key = m_currentlyConnectedDevice.Info;
                                // Example: with a cached metafile that is null or empty, a device
                                // whose key carries "<Unknown>" still matches.
                                if (key.MetafileName == m_mainDeviceMetafileName ||
                                    (String.IsNullOrEmpty(m_mainDeviceMetafileName) &&
                                    key.MetafileName == s_unknownDeviceName))
                                {
                                    if (key.SerialNumber == m_mainDeviceSerialNumber)
                                    {
                                        ConnectDevice(key, true);
                                    }
                                    else
                                    {
                                        DisconnectCurrentDevice("The connected device has changed", true);
                                    }
                                }
                                else
                                {
                                    DisconnectCurrentDevice("The connected device has changed", true);
                                }
                            }

                            if (m_currentlyConnectedAuxiliaryDevice != null)
                            {
                                var key = m_currentlyConnectedAuxiliaryDevice.Info;
                                // Null when no serial record arrived, so a key without a serial
                                // matches only a device that reports none.
                                int? auxSerialNum = m_auxiliaryDeviceSerialNumberDetected ? m_auxiliaryDeviceSerialNumber : (int?)null;
                                if (key.DeviceName == m_auxiliaryDeviceType &&
                                    key.SerialNumber == auxSerialNum)
                                {
                                    ConnectAuxiliaryDevice(key, true);
                                }
                                else
                                {
                                    DisconnectCurrentAuxiliaryDevice("The connected auxiliary device has changed", true);
                                }
                            }

                            // Once the state has been applied, a pending network-change flag is
                            // dropped, so OnTimeout does not rebuild the packet for it.
                            Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_false);

                            // The checks above may have emptied a slot, so binding is retried in
                            // the same pass.
                            if (m_currentlyConnectedDevice == null)
                            {
                                TryToConnectDevice();
                            }
                            if (m_currentlyConnectedAuxiliaryDevice == null)
                            {
                                TryToConnectAuxiliaryDevice();
                            }
                        }
                        else
                        {
                            if (m_connectionType == ConnectionType.Auxiliary)
                            {
                                if (m_currentlyConnectedAuxiliaryDevice != null)
                                {
                                    DisconnectCurrentAuxiliaryDevice("The auxiliary device is no longer connected", true);
                                }
                            }
                            else
                            {
                                if (m_currentlyConnectedDevice != null)
                                {
                                    DisconnectCurrentDevice("The device is no longer connected", true);
                                }
                            }
                        }

                        // Cleared in both branches, so each change is handled once until a
                        // response or timeout sets it again.
                        m_changed = false;
                    }
                }
            }
        }

        /// <summary>
        /// Unbinds the main device. When notifyDevice is false the device is not told, which is
        /// used when it is physically detached or unreachable. What the device is told depends on
        /// the connection type: a main disconnect, an auxiliary disconnect plus the bound
        /// auxiliary's own disconnect, or an ancillary disconnect by name.
        /// </summary>
        private void DisconnectCurrentDevice(string reason, bool notifyDevice)
        {
            if (!m_isDisposed &&
                m_currentlyConnectedDevice != null)
            {
                Log.Add(Severity.Warning, m_logSource, "Disconnecting device: {0} ({1})", m_currentlyConnectedDevice.Info, reason);

                if (notifyDevice)
                {
                    switch (m_connectionType)
                    {
                        case ConnectionType.Main:
                            m_currentlyConnectedDevice.Disconnect();
                            break;
                        case ConnectionType.Auxiliary:
                            m_currentlyConnectedDevice.DisconnectAuxiliary(GetAuxiliaryDeviceKey(false));
                            if (m_currentlyConnectedAuxiliaryDevice != null)
                            {
                                m_currentlyConnectedAuxiliaryDevice.Disconnect();
                            }
                            break;
                        case ConnectionType.Ancillary:
                            m_currentlyConnectedDevice.DisconnectAncillary(m_ancillaryDeviceName);
                            break;
                        default:
                            // An unknown connection type throws after logging, before the device
                            // is unbound.
                            throw new DordaVio.UnexpectedEnumValueException("m_connectionType", (int) m_connectionType, typeof(ConnectionType));
                    }
                }

                // Unsubscribes before dropping the reference, so reset notifications from the old
                // device stop setting m_expectingReset.
                m_currentlyConnectedDevice.IsResetPendingChanged -= m_currentlyConnectedDevice_IsResetPendingChanged;
                m_currentlyConnectedDevice = null;
                Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_false);

                // Clearing the waiting flag makes OnRead ignore any reply to the last packet.
                lock (m_timingLock)
                {
                    // ensure we stop trying to connect early
                    m_waitingForResponse = false;
                }

                // Monitor locks are re-entrant, so this also works when CheckDeviceConnection
                // already holds m_lock.
                lock (m_lock)
                {
                    // update our state to ensure we don't try to connect when we shouldn't
                    m_connected = false;
                    m_mainDeviceDetected = false;
                }
            }
        }

        /// <summary>
        /// Unbinds the auxiliary device. When notifying, or when renaming with a known previous
        /// name, it also tells the bound main device to drop the auxiliary association. With rename
        /// set, the key carries the previous ancillary name so the association made under the old
        /// name is removed.
        /// </summary>
        private void DisconnectCurrentAuxiliaryDevice(string reason, bool notifyDevice, bool rename = false)
        {
            if (!m_isDisposed)
            {
                if (m_currentlyConnectedAuxiliaryDevice != null)
                {
                    Log.Add(Severity.Warning, m_logSource, "Disconnecting auxiliary device: {0} ({1})", m_currentlyConnectedAuxiliaryDevice.Info, reason);

                    if (notifyDevice)
                    {
                        // Optional parameters make rename false unless a caller passes true.
                        m_currentlyConnectedAuxiliaryDevice.Disconnect();
                    }

                    m_currentlyConnectedAuxiliaryDevice = null;
                    Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_false);

                    lock (m_timingLock)
                    {
                        // ensure we stop trying to connect early
                        m_waitingForResponse = false;
                    }

                    lock (m_lock)
                    {
                        // update our state to ensure we don't try to connect when we shouldn't
                        m_connected = false;
                        m_auxiliaryDeviceDetected = false;
                    }

                }
                // This runs even when no auxiliary device was bound, so a rename still reaches the
                // main device.
                if(notifyDevice || (rename &&
                !String.IsNullOrEmpty(m_ancillaryDevicePreviousName)))
                {
                    // Device needs ot be disconnected even if not required for networking
                    // this is so all aux devices are updated and can connect correctly under the new alias.
                    if (m_currentlyConnectedDevice != null)
                    {
                        m_currentlyConnectedDevice.DisconnectAuxiliary(GetAuxiliaryDeviceKey(rename));
                    }
                }
            }
        }

        /// <summary>
        /// Binds the first registered device whose serial matches and whose metafile matches the
        /// cached name, or is the unknown placeholder when no name is cached. Devices with a
        /// matching serial whose different metafile maps through the cache to the cached name are
        /// collected and removed after the loop, because removing inside the foreach would break
        /// the enumerator.
        /// </summary>
        private void TryToConnectDevice()
        {
            var devicesToRemove = new List<IConnectableDevice>();
            foreach (var device in m_devices)
            {
                var key = device.Info;
                if (key.SerialNumber == m_mainDeviceSerialNumber)
                {
                    if (key.MetafileName == m_mainDeviceMetafileName ||
                        (String.IsNullOrEmpty(m_mainDeviceMetafileName) &&
                         key.MetafileName == s_unknownDeviceName))
                    {
                        // same metafile - perfect.
                        m_currentlyConnectedDevice = device;
                        // Subscribes to the device's reset notifications; DisconnectCurrentDevice
                        // unsubscribes before unbinding.
                        m_currentlyConnectedDevice.IsResetPendingChanged += m_currentlyConnectedDevice_IsResetPendingChanged;
                        ConnectDevice(key, false);
                        // The first match wins, and the break also stops collecting later
                        // compatible devices.
                        break;
                    }
                    // different metafile - this might be compatible.
                    else if(m_mainDeviceMetafileName != key.MetafileName &&
                        m_mainDeviceMetafileName == m_compatibilityCache.ObtainCompatibleMetafileName(key.MetafileName))
                    {
                        devicesToRemove.Add(device);
                    }
                }
            }
            // Remove with detach false; these devices are not bound, so no disconnect is sent for
            // them.
            foreach (var device in devicesToRemove)
            {
                // remove compatible devices with different metafile names but the same serial number.
                // This is because one might call a feature by a different name.
                Remove(device, false);
            }
        }

        /// <summary>
        /// Binds the first registered auxiliary device whose type equals the cached type and whose
        /// serial equals the cached serial, or null when no serial record arrived.
        /// </summary>
        private void TryToConnectAuxiliaryDevice()
        {
            foreach (var device in m_auxiliaryDevices)
            {
                var key = device.Info;

                if (key.DeviceName == m_auxiliaryDeviceType &&
                    key.SerialNumber == (m_auxiliaryDeviceSerialNumberDetected ? m_auxiliaryDeviceSerialNumber : (int?)null))
                {
                    m_currentlyConnectedAuxiliaryDevice = device;
                    ConnectAuxiliaryDevice(key, false);
                    break;
                }
            }
        }

        /// <summary>
        /// Pushes cached details to the bound main device for each kind detected in the latest
        /// response. For a main device it disconnects first when reconnecting, then calls
        /// ConnectMainDevice with a copy of the components. For an ancillary device it maintains
        /// the setup-request list, sets components and associates. For an auxiliary device it needs
        /// association support. Callers bind m_currentlyConnectedDevice first.
        /// </summary>
        private void ConnectDevice(DeviceInfo key, bool reconnecting)
        {
            var typeWasRenamed = false;

            var method = reconnecting ? "Reconnecting" : "Connecting";
            if (m_mainDeviceDetected)
            {
                if (reconnecting)
                {
                    // A reconnect disconnects before connecting, so the device receives a complete
                    // fresh set of details.
                    m_currentlyConnectedDevice.Disconnect();
                }

                Log.Add(Severity.Warning, m_logSource, "{0} device: {1} {2}", method, key, m_mainDeviceMetafileName);
                Log.Add(Severity.Warning, m_logSource, "Setup GUID: {0}", m_setupIdentifier);
                if (m_supportsVariants)
                {
                    Log.Add(Severity.Warning, m_logSource, "Boot Code: {0}", m_bootVersion);
                    Log.Add(Severity.Warning, m_logSource, "OS Code: {0}", m_osVersion);
                    Log.Add(Severity.Warning, m_logSource, "Application Code: {0} {1}", m_deviceName, m_applicationVersion);
                    Log.Add(Severity.Warning, m_logSource, "Variant: {0}", m_variantName);
                    if (m_mainDeviceFirmwareName != m_deviceName)
                    {
                        Log.Add(Severity.Warning, m_logSource, "Firmware: {0}", m_mainDeviceFirmwareName);
                    }
                }
                // m_componentVersions is set by the same response that set the detected flags, so
                // the list copy has a source. The copy keeps the device from sharing the cached
                // set.
                m_currentlyConnectedDevice.ConnectMainDevice(
                    new ConnectedDeviceDetails(
                        m_oSPort,
                        m_setupIdentifier,
                        m_metafileVersion,
                        m_variantName, 
                        m_bootVersion,
                        m_osVersion, 
                        m_applicationVersion,
                        m_deviceName, 
                        m_supportsVariants,
                        m_supportsNetworkAddressChange,
                            m_mainDeviceFirmwareName,
                            m_isConnectedToADifferentPort,
                            m_connectedMachineName),
                    new List<DeviceComponent>(m_componentVersions)
                    );
                // Once main details are sent, the ancillary and auxiliary component lists below
                // are sent empty.
                typeWasRenamed = true;
            }

            if (m_ancillaryDeviceDetected)
            {
                // The name is added only once and removed when no longer needed, so the bound
                // device's list mirrors the latest ancillary record.
                if(m_ancillaryRequiresSetupSendRequest)
                {
                    if(!m_currentlyConnectedDevice.AncillariesRequiringSetupSendRequest.Contains(m_ancillaryDeviceName))
                    {
                        m_currentlyConnectedDevice.AncillariesRequiringSetupSendRequest.Add(m_ancillaryDeviceName);
                    }
                }
                else
                {
                    m_currentlyConnectedDevice.AncillariesRequiringSetupSendRequest.Remove(m_ancillaryDeviceName);
                }

                // Ancillary components and association are pushed only when neither another
                // machine nor another local application holds the device.
                if (String.IsNullOrEmpty(m_connectedMachineName) && !m_isConnectedToADifferentPort)
                {
                    // Device should only be connected from this machine.
                    m_currentlyConnectedDevice.SetAncillaryDeviceComponents(
                        m_ancillaryDeviceName, 
                        typeWasRenamed
                            ? new List<DeviceComponent>()
                            : new List<DeviceComponent>(m_componentVersions));

                    if (m_ancillaryCommandPort != 0)
                    {
                        Log.Add(Severity.Warning, m_logSource, "{0} ancillary device '{1}' to '{2}'", method, m_ancillaryDeviceName, key);
                        // The association endpoint is the device address combined with the
                        // ancillary command port.
                        m_currentlyConnectedDevice.AssociateAncillaryDevice(m_ancillaryDeviceName, new IPEndPoint(DeviceEndPoint.Address, m_ancillaryCommandPort));
                    }
                    else
                    {
                        Log.Add(Severity.Warning, m_logSource, "Not {0} ancillary device '{1}' to '{2}' (port is 0)", method, m_ancillaryDeviceName, key);
                    }
                }
                else
                {
                    Log.Add(Severity.Warning, m_logSource, "Not {0} ancillary device '{1}' to '{2}' as '{3}' is already connected to another machine.", method, m_ancillaryDeviceName, key, key);
                }
            }
            
            if (m_auxiliaryDeviceDetected)
            {  
                // Without association support no components or association are sent, only a log
                // line.
                if (m_supportsAssociation)
                {
                    // Force update component list for auxiliary, so they can be tied back to the correct
                    // device if the device name has changed

                    m_currentlyConnectedDevice.SetAuxiliaryDeviceComponents(
                        m_ancillaryDeviceName,
                        typeWasRenamed
                            ? new List<DeviceComponent>()
                            : new List<DeviceComponent>(m_componentVersions));

                    if (m_ancillaryCommandPort != 0)
                    {
                        Log.Add(Severity.Warning, m_logSource, "{0} auxiliary device '{1}' to '{2}'", method, m_ancillaryDeviceName, key);
                        // The key uses the current ancillary name, unlike the rename path, which
                        // uses the previous one.
                        m_currentlyConnectedDevice.AssociateAuxiliaryDevice(GetAuxiliaryDeviceKey(false), new IPEndPoint(DeviceEndPoint.Address, m_ancillaryCommandPort));

                    }
                    else
                    {
                        Log.Add(Severity.Warning, m_logSource, "Not {0} auxiliary device '{1}' to '{2}' (port is 0)", method, m_ancillaryDeviceName, key);
                    }
                }
                else
                {
                    Log.Add(Severity.Warning, m_logSource, "Not {0} auxiliary device '{1}' to '{2}' (auxiliary device does not support association)", method, m_ancillaryDeviceName, key);
                }
            }

            // The remaining lines only log capabilities, holder details and component versions for
            // diagnosis.
            if(m_supportsRenaming)
            {
                Log.Add(Severity.Warning, m_logSource, "Renaming supported for device: {0}", key);
            }
            if (m_supportsNetworkAddressChange)
            {
                Log.Add(Severity.Warning, m_logSource, "Network address change supported for device: {0}", key);
            }
            if (!String.IsNullOrEmpty(m_connectedMachineName))
            {
                Log.Add(Severity.Warning, m_logSource, "Device is connected to a different machine. Machine name: {0}", m_connectedMachineName);
            }
            if (m_isConnectedToADifferentPort)
            {
                Log.Add(Severity.Warning, m_logSource, "Device is connected to a different application on this machine.");
            }
            if (m_componentVersions != null)
            {
                foreach (var component in m_componentVersions)
                {
                    Log.Add(Severity.Warning, m_logSource, "{0}: {1}", component.Name, component.VersionDescription);
                }
            }
        }

        /// <summary>
        /// Builds the key used to match and associate auxiliary devices: the type, the byte order,
        /// the serial number or null, and either the current or the previous ancillary name.
        /// </summary>
        private AuxiliaryDeviceInfo GetAuxiliaryDeviceKey(bool usePreviousName)
        {
            return new AuxiliaryDeviceInfo(m_auxiliaryDeviceType, 
                m_isLittleEndian, 
                m_auxiliaryDeviceSerialNumberDetected ? m_auxiliaryDeviceSerialNumber : (int?) null,
                usePreviousName ? m_ancillaryDevicePreviousName : m_ancillaryDeviceName);
        }

        /// <summary>
        /// Connects the bound auxiliary device only when one was detected and the command port is
        /// nonzero. It passes the local interface address and a details bundle with the host's
        /// metafile and serial, both ports, the capabilities and the holder details. The logging
        /// after it runs in every case.
        /// </summary>
        private void ConnectAuxiliaryDevice(AuxiliaryDeviceInfo key, bool reconnecting)
        {
            var method = reconnecting ? "Reconnecting" : "Connecting";
            if (m_auxiliaryDeviceDetected)
            {
                if (m_ancillaryCommandPort != 0)
                {
                    Log.Add(Severity.Warning, m_logSource, "{0} auxiliary device: {1} ({2})", method, key, m_ancillaryDeviceName);

                    if (reconnecting)
                    {
                        // As with the main device, a reconnect disconnects before connecting
                        // again.
                        m_currentlyConnectedAuxiliaryDevice.Disconnect();
                    }

                    m_currentlyConnectedAuxiliaryDevice.Connect(
                        m_localInterfaceAddress, 
                        new ConnectedAuxiliaryDeviceDetails(m_ancillaryDeviceName, 
                                                            m_mainDeviceMetafileName, 
                                                            m_mainDeviceSerialNumber,
                                                            DeviceEndPoint.Address, 
                                                            m_ancillaryCommandPort, 
                                                            m_ancillaryAlternateDataSetPort, 
                                                            true, 
                                                            m_supportsNetworkAddressChange, 
                                                            m_supportsRenaming, 
                                                            m_supportsAssociation, 
                                                            m_auxiliaryDeviceSerialNumberDetected,
                                                            m_auxiliaryDeviceSerialNumber,
                                                            m_isConnectedToADifferentPort,
                                                            m_connectedMachineName),
                        new List<DeviceComponent>(m_componentVersions));
                }
                else
                {
                    Log.Add(Severity.Warning, m_logSource, "Not {0} to auxiliary device: {1} ({2}) (port is 0)", method, key, m_ancillaryDeviceName);
                }
            }
            // Logs the serial number only when a serial record was present in the last response.
            if(m_auxiliaryDeviceSerialNumberDetected)
            {
                Log.Add(Severity.Warning, m_logSource, "Serial number: {0}", m_auxiliaryDeviceSerialNumber);
            }
            if (m_supportsRenaming)
            {
                Log.Add(Severity.Warning, m_logSource, "Renaming supported for auxiliary device: {0}", key);
            }
            if (m_supportsNetworkAddressChange)
            {
                Log.Add(Severity.Warning, m_logSource, "Network address change supported for auxiliary device: {0}", key);
            }
            if (m_supportsAssociation)
            {
                Log.Add(Severity.Warning, m_logSource, "Association supported for auxiliary device: {0}", key);
            }
            if (m_componentVersions != null)
            {
                foreach (var component in m_componentVersions)
                {
                    Log.Add(Severity.Warning, m_logSource, "{0}: {1}", component.Name, component.VersionDescription);
                }
            }
            if (!String.IsNullOrEmpty(m_connectedMachineName))
            {
                Log.Add(Severity.Warning, m_logSource, "Auxiliary device is connected to a different machine. Machine name: {0}", m_connectedMachineName);
            }
            if (m_isConnectedToADifferentPort)
            {
                Log.Add(Severity.Warning, m_logSource, "Auxiliary device is connected to a different application on this machine.");
            }
        }
        #endregion
    }
}
