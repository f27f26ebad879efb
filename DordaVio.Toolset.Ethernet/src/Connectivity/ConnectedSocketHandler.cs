#define CODE_ANALYSIS

#region Using Directives

using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.Ethernet.Messages;
using DordaVio.Toolset.Metadata;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Threading;

#endregion Using Directives

namespace DordaVio.Toolset.Ethernet.Connectivity
{
    /// <summary>
    /// Encapsulates a client UDP socket which sends requests every x milli-seconds and creates connected devices
    /// from the responses received.
    /// </summary>
    internal class ConnectedSocketHandler : DispatcherObject, IDisposable, ISocketNotifications
    {
        /// <summary>
        /// The maximum size of the expected incoming buffer.
        /// </summary>
        private const int s_incomingBufferSize = 64 * 1024;

        /// <summary>
        /// The maximum number of retries to send a message.
        /// </summary>
        private const int s_maxRetries = 10;

        /// <summary>
        /// Indicates that a flag field is clear.
        /// </summary>
        private const int s_false = 0;

        /// <summary>
        /// Indicates that a flag field is set.
        /// </summary>
        private const int s_true = 1;

        /// <summary>
        /// The time to wait before sending another connection request.
        /// </summary>
        private static readonly TimeSpan s_sendInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// The time to wait before disconnecting a device automatically.
        /// </summary>
        private readonly TimeSpan m_timeout;

        /// <summary>
        /// The socket timeout (in milli-seconds).
        /// </summary>
        private static readonly TimeSpan s_socketTimeout = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// The list of devices associated with this connection handler.
        /// </summary>
        private readonly List<EthernetDevice> m_devices = new List<EthernetDevice>();

        /// <summary>
        /// The component comparer.
        /// </summary>
        private static readonly DeviceComponentComparer s_componentVersionComparer = new DeviceComponentComparer();

        /// <summary>
        /// The comparer for sets of components.
        /// </summary>
        private static readonly IEqualityComparer<HashSet<IDeviceComponent>> s_componentsComparer = HashSet<IDeviceComponent>.CreateSetComparer();

        /// <summary>
        /// The list of auxiliary devices associated with this connection handler.
        /// </summary>
        private readonly List<AuxiliaryEthernetDevice> m_auxiliaryDevices = new List<AuxiliaryEthernetDevice>();

        /// <summary>
        /// The last time a response was received.
        /// </summary>
        private DateTime m_lastResponse = DateTime.MinValue;

        /// <summary>
        /// Synchronization lock for response timing.
        /// </summary>
        private object m_timingLock = new object();

        /// <summary>
        /// Exclusion lock.
        /// </summary>
        private object m_lock = new object();

        /// <summary>
        /// The byte order for this machine.
        /// </summary>
        private readonly bool m_isLittleEndian;

        /// <summary>
        /// The cached value of the connection type.
        /// </summary>
        private readonly ConnectionType m_connectionType;

        /// <summary>
        /// The request message bytes.
        /// </summary>
        private byte[] m_requestMessageBytes = null;        

        /// <summary>
        /// The local device interface address.
        /// </summary>
        private IPAddress m_localInterfaceAddress;

        /// <summary>
        /// The currently connected device (or null).
        /// </summary>
        private EthernetDevice m_currentlyConnectedDevice = null;

        /// <summary>
        /// The currently connected auxiliary device (or null).
        /// </summary>
        private AuxiliaryEthernetDevice m_currentlyConnectedAuxiliaryDevice = null;

        /// <summary>
        /// The cached serial number (if non-zero).
        /// </summary>
        private int m_mainDeviceSerialNumber = -1;

        /// <summary>
        /// The last time a message was sent.
        /// </summary>
        private DateTime m_lastMessageSent = DateTime.MinValue;

        /// <summary>
        /// The broadcast socket handler.
        /// </summary>
        private UdpSocket m_socket;

        /// <summary>
        /// The ICMP echo helper for the device address.
        /// </summary>
        private IcmpEchoAuto m_icmpEcho;

        /// <summary>
        /// Indicates whether the object has been disposed.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Indicate of monitor mode is supported.
        /// </summary>
        public bool m_onlyMonitorDevice;

        /// <summary>
        /// The current number of retries sending a failing message.
        /// </summary>
        private int m_sentMessageRetryCount;

        /// <summary>
        /// Indicates whether we are expecting a response from a request.
        /// </summary>
        private bool m_waitingForResponse;

        /// <summary>
        /// Indicates whether we have found the device in order to connect.
        /// </summary>
        private bool m_mainDeviceDetected;

        /// <summary>
        /// Indicates whether we have found the ancillary device in order to connect.
        /// </summary>
        private bool m_ancillaryDeviceDetected;

        /// <summary>
        /// Indicates whether we have found the auxiliary device in order to connect.
        /// </summary>
        private bool m_auxiliaryDeviceDetected;

        /// <summary>
        /// Indicates wether we have found and serial number for the auxiliary device.
        /// </summary>
        private bool m_auxiliaryDeviceSerialNumberDetected;

        /// <summary>
        /// Set if something changed since the last connection check.
        /// </summary>
        private bool m_changed;

        /// <summary>
        /// Indicates whether we are expecting a reset.
        /// </summary>
        private int m_expectingReset;

        /// <summary>
        /// Indicates whether a possible network change has been detected.
        /// </summary>
        private int m_possibleNetworkChangeDetected;

        /// <summary>
        /// The OSPort from a device 'ChpProtocolInfo' record.
        /// </summary>
        private int m_oSPort;

        /// <summary>
        /// The device metafile name.
        /// </summary>
        private string m_mainDeviceMetafileName;

        /// <summary>
        /// The device name.
        /// </summary>
        private string m_deviceName;

        /// <summary>
        /// The device setup identifier.
        /// </summary>
        private Guid m_setupIdentifier;

        /// <summary>
        /// The setup version.
        /// </summary>
        private int m_metafileVersion;

        /// <summary>
        /// The device variant name.
        /// </summary>
        private string m_variantName;

        /// <summary>
        /// The device boot software version.
        /// </summary>
        private string m_bootVersion;

        /// <summary>
        /// The device operating software version.
        /// </summary>
        private string m_osVersion;

        /// <summary>
        /// The device application software version.
        /// </summary>
        private string m_applicationVersion;

        /// <summary>
        /// The discovered component versions.
        /// </summary>
        private HashSet<IDeviceComponent> m_componentVersions;

        /// <summary>
        /// Indicates whether the device supports variants.
        /// </summary>
        private bool m_supportsVariants;

        /// <summary>
        /// Indicates whether the ancillary device supports renaming.
        /// </summary>
        private bool m_supportsRenaming;

        /// <summary>
        /// Indicates whether the ancillary device supports network address change.
        /// </summary>
        private bool m_supportsNetworkAddressChange;

        /// <summary>
        /// Indicates whether the ancillary device supports association of auxiliary device.
        /// </summary>
        private bool m_supportsAssociation;       

        /// <summary>
        /// Indicates whether connected to a device.
        /// </summary>
        private bool m_connected;

        /// <summary>
        /// The ancillary device command port.
        /// </summary>
        private int m_ancillaryCommandPort;

        /// <summary>
        /// The ancillary device aternate data set port.
        /// </summary>
        private int m_ancillaryAlternateDataSetPort;

        /// <summary>
        /// The ancillary device name.
        /// </summary>
        private string m_ancillaryDeviceName;

        /// <summary>
        /// The ancillary device previous name.
        /// </summary>
        private string m_ancillaryDevicePreviousName;

        /// <summary>
        /// The auxiliary device type.
        /// </summary>
        private string m_auxiliaryDeviceType;

        /// <summary>
        /// The auxiliary device serial number.
        /// </summary>
        private int m_auxiliaryDeviceSerialNumber;

        /// <summary>
        /// The address the device last reported as connected.
        /// </summary>
        private IPAddress m_previousConnectedAddress = IPAddress.None;

        /// <summary>
        /// The compatibility cached.
        /// </summary>
        private readonly IMetadataCompatibilityCache m_compatibilityCache;
        
        /// <summary>
        /// The log source for this object.
        /// </summary>
        private readonly string m_logSource = "Connected Socket Handler";

        /// <summary>
        /// True when timeout message has been sent.
        /// </summary>
        private bool m_sentTimeoutMessage;

        /// <summary>
        /// True when failed to obtain ip message has been sent.
        /// </summary>
        private bool m_sentFailedToObtainIPMessage;
	
        /// <summary>
        /// Initialize the object
        /// </summary>
        /// <param name="deviceEndPoint">An endpoint address representing a device on the network.</param>
        /// <param name="connectionType">The connection type.</param>
        /// <param name="compatibilityCache">The metafile compatibility cache.</param>
        /// <param name="ancillaryDeviceName">The ancillary device name (if this is a connection to an ancillary device).</param>
        /// <param name="isLittleEndian">Indicates whether the byte order for this machine is Little Endian or Big Endian.</param>
        /// <param name="onlyMonitorDevice"><c>true</c> if only monitoring a device.</param>
        public ConnectedSocketHandler(IPEndPoint deviceEndPoint, ConnectionType connectionType, IMetadataCompatibilityCache compatibilityCache, string ancillaryDeviceName, bool isLittleEndian, bool onlyMonitorDevice)
        {
            // Validate
            if (deviceEndPoint == null) 
                throw new ArgumentNullException("deviceEndPoint");
                
            // The cache is called for every metafile name received, so it is required.
            if (compatibilityCache == null)
                throw new ArgumentNullException("compatibilityCache");

            // Set byte order
            m_isLittleEndian = isLittleEndian;

            // Modify log source to include extra identification
            if (!string.IsNullOrEmpty(ancillaryDeviceName))
                m_logSource = m_logSource + " (" + ancillaryDeviceName + ")";

            // Log
            m_onlyMonitorDevice = onlyMonitorDevice;
            // Monitor mode sends discovery requests only and accepts any reported connected
            // address.
            if (!m_onlyMonitorDevice)
                Log.Add(Severity.Verbose, m_logSource, "Connecting to: {0}", deviceEndPoint);
            else
                Log.Add(Severity.Verbose, m_logSource, "Monitoring: {0}", deviceEndPoint);

            // Cache the local interface to use
            m_localInterfaceAddress = IPAddress.None;

            // Cache the connection type
            m_connectionType = connectionType;

            // Cache the device endpoint
            DeviceEndPoint = deviceEndPoint;

            // Instantiate the ICMP helper.
            m_icmpEcho = new IcmpEchoAuto(Enumerable.Repeat(DeviceEndPoint.Address, 1));

            // Default: 500 × 6 = 3000 ms. The debug setting gives 65535 ms. The same value is sent
            // to the device as the connection timeout in connection requests.
            if (!Properties.Settings.Default.UseDebugConnectionTimeout)
                m_timeout = TimeSpan.FromMilliseconds(s_sendInterval.TotalMilliseconds * 6);
            else
                m_timeout = TimeSpan.FromMilliseconds(ushort.MaxValue);

            // Cache the compatibility cache.
            m_compatibilityCache = compatibilityCache;

            // Create the socket
            CreateSocket();

            // Subscribe to network address change events (heartbeat only runs every 500ms which could be too slow for some)
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        /// <summary>
        /// Cleans up the object (Dispose).
        /// </summary>
        public void Dispose()
        {
            // Managed cleanup is done, so the finalizer has nothing left to do.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleans up the object (destructor).
        /// </summary>
        ~ConnectedSocketHandler()
        {
            // Dispose(false) does nothing. The static NetworkAddressChanged subscription keeps
            // this object reachable, so it is only released through Dispose().
            this.Dispose(false);
        }

        /// <summary>
        /// Cleans up the object (called on Dispose or Destructor).
        /// </summary>
        /// <param name="disposing">Set to true if the method is being called from Dispose rather than the destructor.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Cleanup runs once and only from Dispose().
            if (disposing && !m_disposed)
            {
                // Prevent multiple calls to this method
                m_disposed = true;

                // Unregister from network address change events
                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                

                // Destroy the broadcast socket
                if (m_socket != null)
                {
                    // Setting the field to null stops later UpdateRequestMessage calls from
                    // writing.
                    m_socket.Dispose();
                    m_socket = null;
                }

                m_icmpEcho.Dispose();

                Log.Add(Severity.Verbose, m_logSource, "Disconnected from: {0}", DeviceEndPoint);
            }
        }

        /// <summary>
        /// An endpoint address representing a device on the network to which we are connected.
        /// </summary>
        public IPEndPoint DeviceEndPoint { get; private set; }

        /// <summary>
        /// Initializes the device (must be called immediately after construction).
        /// </summary>
        /// <param name="localInterfaceAddressHint">The local interface address to use (if it's not valid it will be ignored).</param>
        public void Initialize(IPAddress localInterfaceAddressHint)
        {
            // Ignore the hint if the address is not one of our local adapters
            bool validLocalAddress = NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                    .Select(x => x.Address)
                    .Any(x => x.Equals(localInterfaceAddressHint));
                
            // An unknown hint falls back to IPAddress.Any. That differs from IPAddress.None, so a
            // request is still built. Until this call the address is None and no request exists.
            m_localInterfaceAddress = validLocalAddress ? localInterfaceAddressHint : IPAddress.Any;

            // Create the message
            UpdateRequestMessage(m_onlyMonitorDevice);
        }
        
        /// <summary>
        /// Adds a device to the list of connected devices.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="device"/> is null.</exception>
        public void Add(EthernetDevice device)
        {
            if (device == null)
                throw new ArgumentNullException("device");            

            Log.Add(Severity.Verbose, m_logSource, "Adding Device: {0}", device.Key);
            // Adding a device can connect it at once if the latest response already identified
            // matching hardware.
            m_devices.Add(device);

            // Attempt to immediately connect the device if already connected to that hardware (special case)
            if (m_currentlyConnectedDevice == null)
                TryToConnectDevice();
        }

        /// <summary>
        /// Adds an auxiliary device to the list of connected devices.
        /// </summary>
        /// <param name="device">The aixliary device.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="device"/> is null.</exception>
        public void Add(AuxiliaryEthernetDevice device)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            Log.Add(Severity.Verbose, m_logSource, "Adding Auxiliary Device: {0}", device.Key);
            m_auxiliaryDevices.Add(device);

            // Attempt to immediately connect the device if already connected to that hardware (special case)
            if (m_currentlyConnectedAuxiliaryDevice == null)
                TryToConnectAuxiliaryDevice();
        }

        /// <summary>
        /// Removes a device from the list of connected devices.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="detach"><c>True</c> to detach the device representation from the actual connected device.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="device"/> is null.</exception>
        public bool Remove(EthernetDevice device, bool detach)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            // Log
            Log.Add(Severity.Verbose, m_logSource, "Removing Device: {0}", device.Key);

            // If the device being removed is connected...
            bool wasCurrentlyConnected = false;

            if (m_currentlyConnectedDevice == device)
            {
                // Disconnect it and notify the connected device
                DisconnectCurrentDevice("The device is being removed", !detach);

                // Flag
                wasCurrentlyConnected = true;
            }

            // Remove the device from our list of available devices
            bool result = m_devices.Remove(device);

            // Now... if we still have an active connection and removed the device that was connected, attempt to connect to a new one
            if (wasCurrentlyConnected)
            {
                // Monitor locks are re-entrant. This is also reached from TryToConnectDevice
                // inside CheckDeviceConnection, which already holds m_lock, and it does not
                // deadlock there.
                lock (m_lock)
                {
                    if (m_connected)
                    {
                        TryToConnectDevice();
                        TryToConnectAuxiliaryDevice();
                    }
                }
            }

            // Return the result
            return result;
        }

        /// <summary>
        /// Removes a device from the list of connected devices.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="detach"><c>True</c> to detach the device representation from the actual connected device.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="device"/> is null.</exception>
        public bool Remove(AuxiliaryEthernetDevice device, bool detach)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            // Log
            Log.Add(Severity.Verbose, m_logSource, "Removing Auxiliary Device: {0}", device.Key);

            // If the device being removed is connected...
            bool cWasCurrentlyConnected = false;

            if (m_currentlyConnectedAuxiliaryDevice == device)
            {
                // Disconnect it and notify the connected device
                DisconnectCurrentAuxiliaryDevice("The auxiliary device is being removed", !detach);

                // Flag
                cWasCurrentlyConnected = true;
            }

            // Remove the device from our list of available devices
            bool result = m_auxiliaryDevices.Remove(device);

            // Now... if we still have an active connection and removed the device that was connected, attempt to connect to a new one
            if (cWasCurrentlyConnected)
            {
                // Re-entrant for the same reason as the main-device Remove, because
                // TryToConnectDevice can call back into Remove under m_lock.
                lock (m_lock)
                {
                    if (m_connected)
                    {
                        TryToConnectDevice();
                        TryToConnectAuxiliaryDevice();
                    }
                }
            }

            // Return the result
            return result;
        }

        /// <summary>
        /// Gets a value indicating whether neither devices nor auxiliary devices are associated with this handler.
        /// </summary>
        public bool HasNoDevices
        {
            // True only when both lists are empty.
            get { return !m_devices.Any() && !m_auxiliaryDevices.Any(); }
        }

        /// <summary>
        /// Creates the broadcast socket.
        /// </summary>
        private void CreateSocket()
        {
            // Create a new UDP client and Initialize it
            m_socket = new UdpSocket(this, (int)s_socketTimeout.TotalMilliseconds, string.Format(CultureInfo.InvariantCulture, "Connectivity Socket - {0}", DeviceEndPoint));

            // Watch for broadcast messages on any available port on any adapter
            m_socket.Initialize(new IPEndPoint(IPAddress.Any, 0));
        }

        /// <summary>
        /// Called when the network address changes.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // Ignore if we're not connected
            if (m_currentlyConnectedDevice != null)
                Log.Add(Severity.Warning, m_logSource, "Network Address Change detected for device '{0}'", m_currentlyConnectedDevice.Key);
                    
            // Ignore if we're not connected
            if (m_currentlyConnectedAuxiliaryDevice != null)
                Log.Add(Severity.Warning, m_logSource, "Network Address Change detected for auxiliary device '{0}'", m_currentlyConnectedAuxiliaryDevice.Key);

            // Notify
            Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_true);

            // Avoid timeout
            lock (m_timingLock)
                m_lastResponse = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates the request message.
        /// </summary>
        /// <param name="useDiscovery"><c>true</c> to use discovery mode, <c>false</c> to use connection mode.</param>
        private void UpdateRequestMessage(bool useDiscovery)
        {
            // Only build the request message if the local interface is known
            if (!m_localInterfaceAddress.Equals(IPAddress.None))
            {
                // After Dispose the socket is null and no request is built.
                if (m_socket != null)
                {
                    // Create a new memory stream
                    using (var messageStream = new MemoryStream())
                    {
                        var message = new DiscoveryRequestMessage();

                        if (useDiscovery)
                        {
                            // A discovery request carries no reply address or port and no
                            // connection timeout, so the device is not asked to hold a connection.
                            message.ConnectionTimeout = 0;
                            message.Type = DiscoveryRequestMessageType.Discovery;
                            message.ResponseAddress = IPAddress.None;
                            message.ResponsePort = 0;
                        }
                        else
                        {
                            // The device is given the same timeout this handler uses to drop the
                            // connection, for example 3000 ms.
                            message.ConnectionTimeout = (int)m_timeout.TotalMilliseconds;
                            message.Type = DiscoveryRequestMessageType.Connection;
                            message.ResponseAddress = m_localInterfaceAddress;
                            // The reply port is the one the socket was bound to, which was chosen
                            // by the system since it bound to port 0.
                            message.ResponsePort = m_socket.LocalEndPoint.Port;
                        }

                        // Serialize the message
                        ByteWriter byteWriter = new ByteWriter(messageStream, m_isLittleEndian);
                        message.Serialize(byteWriter);

                        // Cache the request message bytes
                        m_requestMessageBytes = messageStream.ToArray();
                    }

                    // Note the last time a message was sent
                    DateTime now = DateTime.UtcNow;
                    // This restarts the 500 ms send interval that OnTimeout checks.
                    m_lastMessageSent = now;

                    // Watch for the socket to become writable (then send the message)
                    m_socket.StartWriting();
                }
            }
            else
            {
                // Clearing the bytes makes OnWrite send nothing while no local interface is known.
                m_requestMessageBytes = null;
            }
        }

        /// <summary>
        /// Called when a connection is established.
        /// </summary>
        public void OnConnect(object sender)
        {
        }

        /// <summary>
        /// Called when a connection fails.
        /// </summary>
        public void OnConnectFailed(object sender, SocketException exception)
        {
        }

        /// <summary>
        /// Called when a connection is broken.
        /// </summary>
        public void OnDisconnect(object sender)
        {
        }

        /// <summary>
        /// Called when data is received.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void OnRead(object sender)
        {
            // Create a buffer for the response
            byte[] buffer = new byte[s_incomingBufferSize];

            // Read some data (if available)
            int numberOfBytes;
            IPEndPoint remoteEndPoint;
            unsafe
            {
                fixed (byte* ptr = &buffer[0])
                {
                    // fixed pins the buffer so its address stays valid for the native read.
                    numberOfBytes = m_socket.Read(ptr, 0, buffer.Length, out remoteEndPoint);
                }
            }

            // If there was data available...
            if (numberOfBytes > 0)
            {
                // Create an incoming message object
                var discoveryResponseMessage = new DiscoveryResponseMessage();

                // The reader sees the full 64 KB buffer, and the bytes after the datagram are
                // still zero because the buffer is new on every read.
                using (MemoryStream messageStream = new MemoryStream(buffer, 0, buffer.Length))
                {
                    ByteReader byteReader = new ByteReader(messageStream, m_isLittleEndian);
                    discoveryResponseMessage.Deserialize(byteReader);
                }

                // Cache the expected response state
                bool expectingResponse;

                // Reading and clearing the flag under one lock lets only one response through per
                // request sent. Any duplicate or late reply for the same request finds the flag
                // false and is only logged.
                lock (m_timingLock)
                {
                    expectingResponse = m_waitingForResponse;
                    m_waitingForResponse = false;
                }

                if (expectingResponse)
                {
                    // Get the timestamp
                    DateTime now = DateTime.UtcNow;

                    // Examine the records contained within the message
                    var chpProtocolInfoRecord = discoveryResponseMessage.Records.OfType<ChpProtocolInfoRecord>()
                                                                                 .FirstOrDefault();
                    var chpProtocolVersionInfoRecord = discoveryResponseMessage.Records.OfType<ChpProtocolVersionInfoRecord>()
                                                                                       .FirstOrDefault();
                    var chpProtocolVariantInfoRecord = discoveryResponseMessage.Records.OfType<ChpProtocolVariantInfoRecord>()
                                                                                       .FirstOrDefault();
                    var ancillaryDeviceRecord = discoveryResponseMessage.Records.OfType<AncillaryDeviceRecord>()
                                                                                    .FirstOrDefault();
                    var chpProtocolAlternateDataSetCommunicationRecord = discoveryResponseMessage.Records.OfType<ChpProtocolAlternateDataSetCommunicationInfoRecord>()
                                                                                                           .FirstOrDefault();
                    var extendedDeviceInfoRecord = discoveryResponseMessage.Records.OfType<ExtendedDeviceInfoRecord>()
                                                                                       .FirstOrDefault();
                    var serialNumberInfoRecord = discoveryResponseMessage.Records.OfType<SerialNumberRecord>()
                                                                                 .FirstOrDefault();
                    // The set uses s_componentVersionComparer, so entries that comparer treats as
                    // equal collapse to one. A description starting with the component name has
                    // that prefix trimmed (case-sensitive): Name "Core" with Description "Core
                    // v1.2" gives "v1.2".
                    var componentVersions = new HashSet<IDeviceComponent>(discoveryResponseMessage.Records.OfType<ComponentVersionRecord>().Select((ComponentVersionRecord component) =>
                    {
                        // Cache the name and version info
                        string versionDescription = component.Description;
                        // Ordinal comparison makes the prefix check case-sensitive and
                        // culture-independent.
                        if (versionDescription.StartsWith(component.Name, StringComparison.Ordinal))
                            versionDescription = versionDescription.Substring(component.Name.Length).Trim();

                        // Create a new ethernet device component
                        return new EthernetDeviceComponent(component.Name, versionDescription, new Version(component.MajorVersion, component.MinorVersion, component.BuildVersion, component.PatchVersion));
                    }).Cast<IDeviceComponent>(), s_componentVersionComparer);

                    // Each expected response starts from clear detection flags, so a record
                    // missing from this response leaves its device undetected.
                    bool foundMainDevice = false;
                    bool foundAncillaryDevice = false;
                    bool foundAuxiliaryDevice = false;
                    bool raiseChangedEvent = false;
                    bool ancillaryDeviceNameChanged = false;

                    lock (m_lock)
                    {
                        // Examining ChpProtocol Messages
                        if (chpProtocolInfoRecord != null)
                        {
                            IPAddress connectedAddress = chpProtocolInfoRecord.ConnectedAddress;

                            // A null or IPAddress.Any connected address means the device reports
                            // that no client holds its connection. The handler then clears the
                            // expected-reset flag and rebuilds the request in connection mode, so
                            // the next send asks the device to accept this socket again.
                            // m_connected is cleared here, and the queued CheckDeviceConnection
                            // later disconnects the current device.
                            if ((!m_onlyMonitorDevice && connectedAddress == null) || (connectedAddress != null && connectedAddress.Equals(IPAddress.Any)))
                            {
                                // Fix behavior for receiving disconnect before discovery
                                // Set procotol status to unknown
                                Interlocked.Exchange(ref m_expectingReset, s_false);

                                // Update request command
                                UpdateRequestMessage(false);

                                // m_previousConnectedAddress starts as IPAddress.None, so this
                                // logs once for each new address reported.
                                if (m_previousConnectedAddress != null && !m_previousConnectedAddress.Equals(connectedAddress))
                                {
                                    // The device currently thinks we are not connected, but we are. We need to update
                                    // our request to force the device to accept a new connection next time around.

                                    m_previousConnectedAddress = connectedAddress;
                                    Log.Add(Severity.Verbose, m_logSource, "Disconnect pending (device does not think we are connected)");
                                }

                                // Disconnect at next check as our listeners are not connected
                                m_connected = false;
                                // A change is raised so the queued check acts on the disconnect.
                                raiseChangedEvent = true;
                            }
                            else if (m_onlyMonitorDevice || ((chpProtocolInfoRecord.ConnectedPort == m_socket.LocalEndPoint.Port) && (connectedAddress.Equals(m_localInterfaceAddress))))
                            {
                                // If not already connected, flag the change
                                if (!m_connected)
                                {
                                    // Indicate a change
                                    m_connected = true;
                                    m_previousConnectedAddress = connectedAddress; // Fix for duplicate connection to devices stuck in discovery mode

                                    // Log
                                    if (!m_onlyMonitorDevice)
                                        Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (new connection)");
                                    else
                                        Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (new discovery)");

                                    // Allow client to do things
                                    raiseChangedEvent = true;
                                }

                                // Process the chp records
                                ProcessChpInfoRecord(chpProtocolInfoRecord, ref raiseChangedEvent);
                                ProcessChpVariantRecord(chpProtocolVariantInfoRecord, ref raiseChangedEvent);
                                ProcessChpVersionRecord(chpProtocolVersionInfoRecord, ref raiseChangedEvent);
                                ProcessExtendedDeviceInfoRecord(extendedDeviceInfoRecord, ref raiseChangedEvent);

                                // Remember to connect to this main device
                                foundMainDevice = true;
                            }
                        }

                        // Examine the ancillary device record if present AND we already have a connection
                        if (ancillaryDeviceRecord != null)
                        {
                            // Validate that we are still connected to the main device via the same port/address AND that it matches the connection
                            if (m_onlyMonitorDevice || ((ancillaryDeviceRecord.ConnectedPort == m_socket.LocalEndPoint.Port) && (ancillaryDeviceRecord.ConnectedAddress.Equals(m_localInterfaceAddress))))
                            {
                                // If not already connected, flag the change
                                if (!m_connected)
                                {
                                    // Indicate a change
                                    m_connected = true;

                                    if (!m_onlyMonitorDevice)
                                        Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (new ancillary connection)");
                                    else
                                        Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (new ancillary discovery)");

                                    raiseChangedEvent = true;
                                }

                                // Now, process the records as we did above
                                ProcessAncillaryRecord(ancillaryDeviceRecord, ref raiseChangedEvent, ref ancillaryDeviceNameChanged);
                                ProcessAlternateDataSetRecord(chpProtocolAlternateDataSetCommunicationRecord, ref raiseChangedEvent);
                                ProcessExtendedDeviceInfoRecord(extendedDeviceInfoRecord, ref raiseChangedEvent);
                                ProcessSerialNumberInfoRecord(serialNumberInfoRecord, ref raiseChangedEvent);

                                // The AuxiliaryDevice functionality flag decides whether the
                                // ancillary record describes an auxiliary or an ancillary device.
                                // Without an extended record it is treated as ancillary.
                                if (extendedDeviceInfoRecord != null && extendedDeviceInfoRecord.Functionality.HasFlag(DeviceFunctionalities.AuxiliaryDevice))
                                    foundAuxiliaryDevice = true;
                                else
                                    foundAncillaryDevice = true;
                            }
                        }

                        // The set comparer ignores order and compares elements with
                        // s_componentVersionComparer, which both sets use. The field starts null,
                        // so the first response always counts as a change. A response with no
                        // component records replaces a non-empty set and also counts as one.
                        if (m_componentVersions == null || !s_componentsComparer.Equals(m_componentVersions, componentVersions))
                        {
                            m_componentVersions = componentVersions;
                            Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (component versions changed)");
                            raiseChangedEvent = true;
                        }

                        // The detection flags are overwritten by every expected response. A record
                        // missing from one response clears its flag until a later response brings
                        // it back.
                        m_mainDeviceDetected = foundMainDevice;
                        m_ancillaryDeviceDetected = foundAncillaryDevice;
                        m_auxiliaryDeviceDetected = foundAuxiliaryDevice;

                        // Detect the change
                        if (raiseChangedEvent)
                            m_changed = true;
                    }

                    // The check is queued on this object's Dispatcher rather than run here, and it
                    // runs after m_lock has been released.
                    if (raiseChangedEvent)
                        Dispatcher.InvokeAsync(() => CheckDeviceConnection());

                    // The rename disconnect is queued separately from the connection check. The
                    // lambda reads m_ancillaryDevicePreviousName when it runs, not when it is
                    // queued.
                    if (ancillaryDeviceNameChanged)
                        Dispatcher.InvokeAsync(() => DisconnectCurrentAuxiliaryDevice("The auxiliary device name has changed", true, true));                        

                    // Cache the last time we received a valid response
                    lock (m_timingLock)
                        m_lastResponse = now;

                    // Allow the timeout message to be logged again
                    m_sentTimeoutMessage = false;
                }
                else
                {
                    Log.Add(Severity.Verbose, m_logSource, "{0} Ignoring discovery response (no response expected)", DeviceEndPoint);
                }
            }
        }

        /// <summary>
        /// Processes the chp protocol version record.
        /// </summary>
        /// <param name="versionRecord">The version record.</param>
        /// <param name="raiseEvent">Set to <c>true</c> to raise an event.</param>
        private void ProcessChpVersionRecord(ChpProtocolVersionInfoRecord versionRecord, ref bool raiseEvent)
        {
            // A missing version record compares as empty strings. The cached fields start as null,
            // so the first response always raises a change, even one without a version record.
            string bootVersion = String.Empty;
            string osVersion = String.Empty;
            string applicationVersion = String.Empty;

            if (versionRecord != null)
            {
                bootVersion = versionRecord.BootVersion;
                osVersion = versionRecord.OSVersion;
                applicationVersion = versionRecord.ApplicationVersion;
            }

            // Boot version
            if (m_bootVersion != bootVersion)
            {
                m_bootVersion = bootVersion;
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (boot version changed)");
                raiseEvent = true;
            }

            // Operating software
            if (m_osVersion != osVersion)
            {
                m_osVersion = osVersion;
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (OS version changed)");
                raiseEvent = true;
            }

            // Application software
            if (m_applicationVersion != applicationVersion)
            {
                m_applicationVersion = applicationVersion;
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (application version changed)");
                raiseEvent = true;
            }
        } 

        /// <summary>
        /// Processes the name of the chp protocol variant record.
        /// </summary>
        /// <param name="variantRecord">The name of the variant record.</param>
        /// <param name="raiseEvent">Set to <c>true</c> to raise an event.</param>
        private void ProcessChpVariantRecord(ChpProtocolVariantInfoRecord variantRecord, ref bool raiseEvent)
        {
            // With no variant record the name becomes null. Because m_variantName starts null, a
            // device that never sends the record raises no variant-name change.
            string variant = null;

            if (variantRecord != null)
            {
                // Check that variants are supported
                if (!m_supportsVariants)
                {
                    // Update the stucture
                    m_supportsVariants = true;

                    // Log
                    Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (variants now supported)");

                    // Flag connection type change
                    raiseEvent = true;
                }

                // Cache the variant
                variant = variantRecord.Variant;
            }
            else
            {
                // Check if variants not previously supported - if not, this is the first notification as EthernetDevice will not support variants by default
                if (m_supportsVariants)
                {
                    // Update the stucture
                    m_supportsVariants = false;

                    // Log
                    Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (variants no longer supported)");

                    // Flag connection type change
                    raiseEvent = true;
                }
            }

            // Logged before the assignment so the message shows both the old and the new name.
            if (m_variantName != variant)
            {
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (variant name changed from '{0}' to '{1}')", m_variantName, variant);
                m_variantName = variant;
                raiseEvent = true;
            }
        }

        /// <summary>
        /// Processes the chp protocol info record.
        /// </summary>
        /// <param name="record">The record.</param>
        /// <param name="raiseEvent">Set to <c>true</c> to raise an event.</param>
        private void ProcessChpInfoRecord(ChpProtocolInfoRecord record, ref bool raiseEvent)
        {
            // The OS port starts at 0, so the first nonzero port always registers as a change.
            if (m_oSPort != record.OSPort)
            {
                m_oSPort = record.OSPort;

                // Log
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (OS port changed)");

                // Reconnect
                raiseEvent = true;
            }

            /*** SPECIAL BEHAVIOR FOR IP-DAMS AP14 - obtain device name and design version from chp name ***/
            if (record.IsValidMetafileName)
            {
                // The stored metafile name is the value returned by the compatibility cache, not
                // the raw name from the record. Device keys are compared against this mapped
                // value.
                string compatibleMetadata = m_compatibilityCache.ObtainCompatibleMetadata(record.MetafileName);
                if (m_mainDeviceMetafileName != compatibleMetadata)
                {
                    m_mainDeviceMetafileName = compatibleMetadata;

                    // Log
                    Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (metafile name changed)");

                    // Reconnect
                    raiseEvent = true;
                }

                // The metafile version is only taken when the record carries a valid metafile
                // name; otherwise the previous version is kept.
                if (m_metafileVersion != record.MetafileVersion)
                {
                    m_metafileVersion = record.MetafileVersion;

                    // Log
                    Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (metafile version changed)");

                    // Reconnect
                    raiseEvent = true;
                }
            }

            // Obtain device name (used for variants)
            if (m_deviceName != record.DeviceName)
            {
                m_deviceName = record.DeviceName;

                // Log
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (device name changed)");

                // Reconnect
                raiseEvent = true;
            }

            // Setup identifier
            if (m_setupIdentifier != record.SetupGuid)
            {
                m_setupIdentifier = record.SetupGuid;

                // Log
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (setup identifier changed)");

                // Reconnect
                raiseEvent = true;
            }

            // Main device serial number
            if (m_mainDeviceSerialNumber != record.SerialNumber)
            {
                // The serial number starts at -1, so the first record always registers as a change
                // unless it reports -1.
                m_mainDeviceSerialNumber = record.SerialNumber;

                // Log
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (serial number changed)");

                // Reconnect
                raiseEvent = true;
            }
        }

        /// <summary>
        /// Processes the ancillary record.
        /// </summary>
        /// <param name="ancillaryRecord">The ancillary record.</param>
        /// <param name="raiseEvent">Set to <c>true</c> to raise an event.</param>
        /// <param name="ancillaryDeviceNameChanged">Set to <c>true</c> if the ancillary device name has changed.</param>
        private void ProcessAncillaryRecord(AncillaryDeviceRecord ancillaryRecord, ref bool raiseEvent, ref bool ancillaryDeviceNameChanged)
        {
            // The device command port shouldn't change (but handle it anyway)
            if (m_ancillaryCommandPort != ancillaryRecord.CommandPort)
            {
                m_ancillaryCommandPort = ancillaryRecord.CommandPort;

                // Log
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (ancillary command port changed)");

                //Reconnect
                raiseEvent = true;
            }

            // Device name
            if (m_ancillaryDeviceName != ancillaryRecord.Name)
            {
                // The old name is kept so that a rename can disassociate the auxiliary device
                // under the name the main device knows. m_ancillaryDeviceName starts as null, so
                // the first record always counts as a name change.
                m_ancillaryDevicePreviousName = m_ancillaryDeviceName;
                m_ancillaryDeviceName = ancillaryRecord.Name;

                // Flag the change
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (ancillary device name changed)");
                raiseEvent = true;
                // This queues DisconnectCurrentAuxiliaryDevice with rename set after the lock is
                // released. The previous name set above is what it passes to the main device.
                ancillaryDeviceNameChanged = true;
            }

            /*** SPECIAL BEHAVIOR FOR IP-DAMS AP14 - obtain device name and design version from chp name ***/
            string compatibleMetadata = m_compatibilityCache.ObtainCompatibleMetadata(ancillaryRecord.ChpDeviceName);
            // The ancillary record overwrites the same metafile and serial fields as the
            // main-device record, so whichever record is processed last in a response decides the
            // main-device match.
            if (m_mainDeviceMetafileName != compatibleMetadata)
            {
                m_mainDeviceMetafileName = compatibleMetadata;

                // Log
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (ancillary chp device name changed)");

                // Reconnect
                raiseEvent = true;
            }

            // Main device serial number
            if (m_mainDeviceSerialNumber != ancillaryRecord.ChpSerialNumber)
            {
                // The serial number starts at -1, so the first record always registers as a change
                // unless it reports -1.
                m_mainDeviceSerialNumber = ancillaryRecord.ChpSerialNumber;

                // Log
                Log.Add(Severity.Verbose, m_logSource, "Reconnect pending (ancillary chp serial number changed)");

                // Reconnect
                raiseEvent = true;
            }
        }

        /// <summary>
        /// Processes the alternate data record.
        /// </summary>
        /// <param name="alternateDataSetRecord">The data set record.</param>
        /// <param name="raiseEvent">Set to <c>true</c> to raise an event.</param>
        private void ProcessAlternateDataSetRecord(ChpProtocolAlternateDataSetCommunicationInfoRecord alternateDataSetRecord, ref bool raiseEvent)
        {
            // A missing record leaves the last port in place, unlike the version and variant
            // records, which fall back to empty or null. No log is written for this change.
            if (alternateDataSetRecord != null && alternateDataSetRecord.Port != m_ancillaryAlternateDataSetPort)
            {
                m_ancillaryAlternateDataSetPort = alternateDataSetRecord.Port;
                raiseEvent = true;
            }
        }

        /// <summary>
        /// Processes the extended device information record.
        /// </summary>
        /// <param name="extendedDeviceInfoRecord">The extended device info record.</param>
        /// <param name="raiseEvent">Set to <c>true</c> to raise an event.</param>
        private void ProcessExtendedDeviceInfoRecord(ExtendedDeviceInfoRecord extendedDeviceInfoRecord, ref bool raiseEvent)
        {
            if (extendedDeviceInfoRecord != null)
            {
                // Determine whether renaming is supported
                bool supportsRenaming = false;
                bool supportsNetworkAddressChange = false;
                bool supportsAssociation = false;

                // If we haven't discovered the main device (and port is 0), flag the renaming command as unsupported
                if (m_ancillaryCommandPort != 0)
                {
                    // A command port of 0 means no ancillary record has supplied one yet, so all
                    // three capabilities stay false. In the main-device branch of OnRead this runs
                    // before the ancillary record of the same response is processed, so the port
                    // seen here comes from the previous response.
                    supportsRenaming = extendedDeviceInfoRecord.Fields.HasFlag(EditableDeviceProperties.Name);
                    supportsNetworkAddressChange = extendedDeviceInfoRecord.Fields.HasFlag(EditableDeviceProperties.Network);
                    supportsAssociation = extendedDeviceInfoRecord.Fields.HasFlag(EditableDeviceProperties.Association);
                }

                // If the device type is empty (but the device says it supports renaming), we can still use the
                // ancillary device name for rename operations
                string deviceType;

                // Without a device type, the ancillary name stands in as the type that auxiliary
                // keys are matched against. Renaming is forced off. The error is logged on every
                // response carrying such a record.
                if (String.IsNullOrEmpty(extendedDeviceInfoRecord.DeviceType))
                {
                    // Disable rename commands as we need a device name to operate on
                    Log.Add(Severity.Error, m_logSource, "Disabling rename: Device reports that it supports renaming, but has not provided a device type.");
                    deviceType = m_ancillaryDeviceName;
                    supportsRenaming = false;
                }
                else
                {
                    deviceType = extendedDeviceInfoRecord.DeviceType;
                }

                if (m_supportsRenaming != supportsRenaming)
                {
                    // Update the cache
                    m_supportsRenaming = supportsRenaming;
                    raiseEvent = true;
                }

                // Update network address change support
                if (m_supportsNetworkAddressChange != supportsNetworkAddressChange)
                {
                    // Update the cache
                    m_supportsNetworkAddressChange = supportsNetworkAddressChange;
                    raiseEvent = true;
                }

                // Update association support
                if (m_supportsAssociation != supportsAssociation)
                {
                    // Update the cache
                    m_supportsAssociation = supportsAssociation;
                    raiseEvent = true;
                }

                // This value is what AuxiliaryDeviceKey.Name must equal for an auxiliary device to
                // be connected or kept connected.
                if (m_auxiliaryDeviceType != deviceType)
                {
                    // Update the cache
                    m_auxiliaryDeviceType = deviceType;
                    raiseEvent = true;
                }
            }
        }

        /// <summary>
        /// Processes the serial number info record.
        /// </summary>
        /// <param name="serialNumberInfoRecord">The response serial number record for the auxiliary device.</param>
        /// <param name="raiseEvent">Set to <c>true</c> to raise an event.</param>
        private void ProcessSerialNumberInfoRecord(SerialNumberRecord serialNumberInfoRecord, ref bool raiseEvent)
        {
            if (serialNumberInfoRecord != null)
            {
                // Update serial number
                if (m_auxiliaryDeviceSerialNumber != serialNumberInfoRecord.SerialNumber)
                {
                    // Update cache
                    m_auxiliaryDeviceSerialNumber = serialNumberInfoRecord.SerialNumber;

                    // Raise changed event
                    raiseEvent = true;
                }

                // Once set, the flag is never cleared here, so the serial number stays reported to
                // the auxiliary device even if later responses omit the record.
                m_auxiliaryDeviceSerialNumberDetected = true;
            }
        }

        /// <summary>
        /// Called when data can be written.
        /// </summary>
        public unsafe void OnWrite(object sender)
        {
            // Cache
            byte[] messageBytes = m_requestMessageBytes;

            // Null means no local interface is known, so nothing is sent until OnTimeout finds
            // one.
            if (messageBytes != null)
            {
                try
                {
                    // Send the request
                    fixed (byte* ptr = &messageBytes[0])
                    {
                        // The request is sent directly to the device endpoint, not broadcast.
                        m_socket.Write(ptr, 0, messageBytes.Length, DeviceEndPoint);
                    }

                    // Cache the retry count
                    m_sentMessageRetryCount = 0;

                    // Remember that we're waiting for a response
                    lock (m_timingLock)
                    {
                        // The flag is raised only after a successful send, so OnRead drops
                        // responses that arrive while no request is outstanding.
                        m_waitingForResponse = true;
                    }
                }
                catch (SocketException exception)
                {
                    // Note the first error
                    if (m_sentMessageRetryCount == 0)
                        Log.Add(Severity.Error, m_logSource, "Socket error sending connectivity message to '{0}' ({1})", m_localInterfaceAddress, exception.Message);

                    // If the socket error is recoverable, attempt to send the message again
                    if (!exception.IsTerminalSocketError)
                    {
                        // Note the retry attempt
                        m_sentMessageRetryCount++;

                        // Send the message again if we don't have too many failures
                        if (m_sentMessageRetryCount < s_maxRetries)
                        {
                            // Log
                            Thread.Sleep(s_maxRetries);
                            // Resends run for counts 1 to 9; the tenth consecutive failure stops
                            // them. The count is only reset by a successful send, so later
                            // failures keep logging as critical.
                            Log.Add(Severity.Error, m_logSource, "Attempting to resend connectivity message. Retry #{0}", m_sentMessageRetryCount);

                            // Watch for the socket to become writable (then send the message)
                            m_socket.StartWriting();
                        }
                        else
                        {
                            // We failed to send the message within the maximum number of retries.
                            Log.Add(Severity.Critical, m_logSource, "Failed to send connectivity message.");
                        }
                    }
                    else
                    {
                        // Nothing left to do
                    }

                    // Nothing left to do - this message will be reattempted
                }
            }
            else
            {
                // Nothing left to do
            }
        }

        /// <summary>
        /// Called when a socket operation times out.
        /// </summary>
        /// <param name="sender">The object issuing the notification.</param>
        public void OnTimeout(object sender)
        {
            // Get the current time
            DateTime now = DateTime.UtcNow;

            // Obtain response timing
            DateTime lastMessageSent = m_lastMessageSent;
            // CompareExchange with the same value as comparand and replacement is an atomic read:
            // it returns the current flag and never changes it.
            bool receivingResetResponses = Interlocked.CompareExchange(ref m_expectingReset, s_false, s_false) == s_true;
            DateTime lastResponse;

            lock (m_timingLock)
            {
                lastResponse = m_lastResponse;
            }

            /*
             * Now, if we have 'hibernated' the computer, assigned addresses may be lost.
             * 
             * To handle this, we check if a timeout has occurred, and if the unavailable address is re-established,
             * we request an update of connectivity info.
             */

            // Send a request message (if enough time has passed)
            if (receivingResetResponses || (now - lastMessageSent > s_sendInterval))
            {
                // If we suspect that the network configuration has changed, flag that and request a connection check
                bool possibleNetworkChange = Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_false) == s_true;

                // Find the local address for the remote address (indicates whether the local interface has changed)
                bool localInterfaceChanged = false;
                // Receives the local address chosen for the device.
                IPAddress unusedAdapter;

                // This picks the local address used to reach the device. A different address means
                // the request's response address is stale and must be rebuilt.
                if (EthernetAdapter.GetLocalAddressForDestination(DeviceEndPoint.Address, out unusedAdapter))
                {
                    // Allow failed mac fetch message again
                    m_sentFailedToObtainIPMessage = false;

                    // Re-check for change in IP address
                    if (!unusedAdapter.Equals(m_localInterfaceAddress))
                    {
                        localInterfaceChanged = true;
                        m_localInterfaceAddress = unusedAdapter;

                        // Log
                        Log.Add(Severity.Verbose, m_logSource, "Updated local IP Address for device to'{0}'", m_localInterfaceAddress);
                    }
                }
                else
                {
                    // The failure is logged once. The flag is cleared as soon as an address is
                    // found again.
                    if (!m_sentFailedToObtainIPMessage)
                    {
                        // Failed to obtain a valid local interface to use (e.g. adapter disabled or cable is unplugged) - we need to go into idle mode and wait for it to become available again.
                        Log.Add(Severity.Verbose, m_logSource, "Failed to obtain local IP Address for device - using '{0}'.", IPAddress.None);
                        // IPAddress.None makes UpdateRequestMessage clear the request bytes, so
                        // nothing is sent until an address comes back.
                        m_localInterfaceAddress = IPAddress.None;

                        // Allow only one attempt to get IP address
                        m_sentFailedToObtainIPMessage = true;
                    }
                }

                // Check if unable to talk to device
                if (m_localInterfaceAddress.Equals(IPAddress.None))
                {
                    // Trigger disconnect...
                    lock (m_lock)
                    {
                        // An unreachable device is treated as disconnected. The device objects
                        // themselves are disconnected later, on the Dispatcher.
                        m_connected = false;
                        m_mainDeviceDetected = false;
                        m_ancillaryDeviceDetected = false;
                        m_changed = true;
                    }

                    // Now that we've disconnected, notify clients
                    if (m_currentlyConnectedDevice != null)
                    {
                        // Log
                        Log.Add(Severity.Warning, m_logSource, "'{0}' Device no longer reachable", m_currentlyConnectedDevice.Key);

                        // Notify
                        Dispatcher.InvokeAsync(() => DisconnectCurrentDevice("The device is no longer reachable", true));
                    }

                    // Now that we've disconnected, notify clients
                    if (m_currentlyConnectedAuxiliaryDevice != null)
                    {
                        // Log
                        Log.Add(Severity.Warning, m_logSource, "'{0}' Auxiliary device no longer reachable", m_currentlyConnectedAuxiliaryDevice.Key);

                        // Notify
                        Dispatcher.InvokeAsync(() => DisconnectCurrentAuxiliaryDevice("The auxiliary device is no longer reachable", true, false));
                    }
                }

                // Update the last message time
                m_lastMessageSent = now;

                // Update our request message if the local interface address has changed
                if (localInterfaceChanged || possibleNetworkChange || receivingResetResponses)
                {
                    // Reset handling and monitor mode rebuild the request as a discovery;
                    // otherwise it is rebuilt as a connection request carrying the current local
                    // address and port. UpdateRequestMessage starts the write itself, so each path
                    // sends exactly one request.
                    UpdateRequestMessage(receivingResetResponses || m_onlyMonitorDevice);
                }
                else
                {
                    // Send another request
                    m_socket.StartWriting();
                }
            }
            else
            {
                // Nothing left to do
            }

            // Check and see if the timeout has been exceeded
            ResetConnectionOnTimeout(now, lastMessageSent, lastResponse);
        }

        /// <summary>
        /// Resets the connection on timeout.
        /// </summary>
        /// <param name="now">The now.</param>
        /// <param name="lastMessageSent">The last message sent.</param>
        /// <param name="lastResponse">The last response.</param>
        private void ResetConnectionOnTimeout(DateTime now, DateTime lastMessageSent, DateTime lastResponse)
        {
            // With the default settings the timeout is 6 × 500 = 3000 ms, which is six send
            // intervals. m_lastResponse starts at DateTime.MinValue, so the first tick after
            // construction always takes this branch. At that point no device is connected, so it
            // only resets the flags and restarts the period.
            if (now - lastResponse > m_timeout)
            {
                // Disconnect all devices
                lock (m_lock)
                {
                    m_connected = false;
                    m_mainDeviceDetected = false;
                    m_ancillaryDeviceDetected = false;
                    m_auxiliaryDeviceDetected = false;

                    m_changed = true;
                }

                // Log
                string deviceKey = null;

                if (m_currentlyConnectedDevice != null)
                    deviceKey = m_currentlyConnectedDevice.Key.ToString();
                else if (m_currentlyConnectedAuxiliaryDevice != null)
                    deviceKey = m_currentlyConnectedAuxiliaryDevice.Key.ToString();

                if (deviceKey != null)
                {
                    // The warning is written once per silence. OnRead clears m_sentTimeoutMessage
                    // when a valid response arrives, so the next timeout logs again.
                    if (!m_sentTimeoutMessage)
                    {
                        Log.Add(Severity.Warning, m_logSource, "'{0}' Timed out {1}ms after last response ({2}) - Last message sent: {3}", deviceKey, m_timeout.TotalMilliseconds, lastResponse.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture), lastMessageSent.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture));
                        m_sentTimeoutMessage = true;
                    }
                    // The connection check is queued on every timeout while a device is connected,
                    // even when the warning is suppressed.
                    Dispatcher.BeginInvoke((Action)CheckDeviceConnection);
                }

                // Restart the timeout period
                lock (m_timingLock)
                {
                    // Restarting the period from now means this branch fires at most once every
                    // 3000 ms while no responses arrive, not on every tick.
                    m_lastResponse = now;
                }
            }
        }

        /// <summary>
        /// Updates the connected devices if required.
        /// </summary>
        private void CheckDeviceConnection()
        {
            lock (m_lock)
            {
                // Only update things when required
                if (m_changed)
                {
                    // m_connected decides between rechecking the current devices and disconnecting
                    // the device that matches the connection type.
                    if (m_connected)
                    {
                        // The change is due to a device reboot...  which could be a variant change
                        if (m_currentlyConnectedDevice != null)
                        {
                            var key = m_currentlyConnectedDevice.Key;

                            // Check to see if it is still connected
                            if (key.MetafileName == m_mainDeviceMetafileName || string.IsNullOrEmpty(m_mainDeviceMetafileName) && key.MetafileName == EthernetDevice.UnknownDeviceName)
                            {
                                // Check for serial number
                                if (key.SerialNumber == m_mainDeviceSerialNumber)
                                {
                                    // Reconnect
                                    ConnectDevice(key, true);
                                }
                                else
                                {
                                    // Disconnect it and notify the connected device
                                    DisconnectCurrentDevice("The connected device has changed", true);
                                }
                            }
                            else
                            {
                                // Disconnect it and notify the connected device
                                DisconnectCurrentDevice("The connected device has changed", true);
                            }
                        }

                        // The change is due to an ancillary device reboot (or a change in our assumption)...
                        if (m_currentlyConnectedAuxiliaryDevice != null)
                        {
                            // An auxiliary device stays connected only while its key name equals
                            // the device type from the latest extended record.
                            var key = m_currentlyConnectedAuxiliaryDevice.Key;

                            // Check to see if it is still connected
                            if (key.Name == m_auxiliaryDeviceType)
                            {
                                // Reconnect
                                ConnectAuxiliaryDevice(key, true);
                            }
                            else
                            {
                                // Disconnect it and notify the connected device
                                DisconnectCurrentAuxiliaryDevice("The connected auxiliary device has changed", true);
                            }
                        }

                        // Reset watchdog
                        Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_false);

                        // Find any possible devices to connect to (will use the latest address/port information received)
                        if (m_currentlyConnectedDevice == null)
                            TryToConnectDevice();

                        // Find any possible auxiliary devices to connect to (will use the latest address/port information received)
                        if (m_currentlyConnectedAuxiliaryDevice == null)
                            TryToConnectAuxiliaryDevice();
                    }
                    else // The device disconnected...
                    {
                        // DISCONNECT
                        if (m_connectionType == ConnectionType.Auxiliary)
                        {
                            // In the disconnect branch, only the device matching the connection
                            // type is disconnected.
                            if (m_currentlyConnectedAuxiliaryDevice != null)
                                DisconnectCurrentAuxiliaryDevice("The auxiliary device is no longer connected", true);
                        }
                        else
                        {
                            if (m_currentlyConnectedDevice != null)
                                DisconnectCurrentDevice("The device is no longer connected", true);
                        }
                    }

                    // Cleared...
                    m_changed = false;
                }
            }
        }

        /// <summary>
        /// Disconnects the device (if connected).
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <param name="notifyDevice"><c>true</c>  to notify the device that the client is disconnecting.</param>
        private void DisconnectCurrentDevice(string reason, bool notifyDevice)
        {
            // Disconnect the device if we're connected
            if (m_currentlyConnectedDevice != null)
            {
                // Log
                Log.Add(Severity.Warning, m_logSource, "Disconnecting device: {0} ({1})", m_currentlyConnectedDevice.Key, reason);

                // Disconnect it
                if (notifyDevice)
                {
                    // Which notification the device gets depends on what this handler is connected
                    // to; the ancillary and auxiliary variants pass the reported ancillary name.
                    switch (m_connectionType)
                    {
                        case ConnectionType.Main:
                            m_currentlyConnectedDevice.Disconnect();
                            break;
                        case ConnectionType.Auxiliary:
                            m_currentlyConnectedDevice.DisconnectAuxiliary(m_ancillaryDeviceName);
                            break;
                        case ConnectionType.Ancillary:
                            m_currentlyConnectedDevice.DisconnectAncillary(m_ancillaryDeviceName);
                            break;
                        default:
                            // A connection type other than the three handled ones throws.
                            throw new UnexpectedEnumValueException("m_connectionType", (int)m_connectionType, typeof(ConnectionType));
                    }
                }

                // Disassociate with the device
                m_currentlyConnectedDevice.IsResetPendingChanged -= m_currentlyConnectedDevice_IsResetPendingChanged;
                m_currentlyConnectedDevice = null;

                // Reset watchdog
                Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_false);

                // Cache the expected response state
                lock (m_timingLock)
                {
                    // Clearing the flag makes the handler ignore a reply already in flight for the
                    // old connection. Only a reply to a request sent after this point can update
                    // state or the response time.
                    m_waitingForResponse = false;
                }

                // m_auxiliaryDeviceDetected is not cleared here, so an auxiliary device detected
                // in the same response can still be reconnected.
                lock (m_lock)
                {
                    // Cache the connection state
                    m_connected = false;
                    m_mainDeviceDetected = false;
                }
            }
        }

        /// <summary>
        /// Disconnects the currently connected auxiliary device (if any).
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <param name="notifyDevice">if set to <c>true</c> notify the device.</param>
        /// <param name="rename">if set to <c>true</c> [rename].</param>
        private void DisconnectCurrentAuxiliaryDevice(string reason, bool notifyDevice, bool rename = false)
        {
            // Disconnect the device if we're connected
            if (m_currentlyConnectedAuxiliaryDevice != null)
            {
                // Log
                Log.Add(Severity.Warning, m_logSource, "Disconnecting auxiliary device: {0} ({1})", m_currentlyConnectedAuxiliaryDevice.Key, reason);
                if (notifyDevice)
                    m_currentlyConnectedAuxiliaryDevice.Disconnect();

                // Disassociate with the device                
                m_currentlyConnectedAuxiliaryDevice = null;

                // Reset watchdog
                Interlocked.Exchange(ref m_possibleNetworkChangeDetected, s_false);

                // Cache the expected response state
                lock (m_timingLock)
                {
                    // Same rule as for the main device: a reply already in flight for the old
                    // connection is ignored.
                    m_waitingForResponse = false;
                }

                lock (m_lock)
                {
                    // Cache the connection state
                    m_connected = false;
                    m_ancillaryDeviceDetected = false;
                }
            }

            // If the device no longer exists, notify the device to disassociate the ancillary device
            // When notifyDevice is true, we aren't updating the main device name since it is being deleted
            // When rename is true, we are updating the name and thus want to use the previous name to do it
            // Using either will break the rename/association on the device even if they are still valid.
            if (notifyDevice || rename == true && !string.IsNullOrEmpty(m_ancillaryDevicePreviousName))
            {            
                if (m_currentlyConnectedDevice != null)
                    m_currentlyConnectedDevice.DisconnectAuxiliary(rename == true ? m_ancillaryDevicePreviousName : m_ancillaryDeviceName);
            }
        }

        /// <summary>
        /// Attempts to connect to a device if one expected.
        /// </summary>
        private void TryToConnectDevice()
        {
            // Devices are collected here and removed only after the loop, so m_devices is never
            // modified while it is being enumerated.
            var itemsToRemove = new List<EthernetDevice>();

            // Check for devices
            foreach (var device in m_devices)
            {
                var key = device.Key;

                // Can this be a connectable device for us?
                if (key.SerialNumber == m_mainDeviceSerialNumber)
                {
                    // && binds tighter than ||. A device matches when its metafile equals the
                    // reported one, or when none has been reported and the key holds
                    // EthernetDevice.UnknownDeviceName. The serial number has already been matched
                    // above.
                    if (key.MetafileName == m_mainDeviceMetafileName || string.IsNullOrEmpty(m_mainDeviceMetafileName) && key.MetafileName == EthernetDevice.UnknownDeviceName)
                    {
                        // Assume we're going to connect to this device
                        m_currentlyConnectedDevice = device;
                        m_currentlyConnectedDevice.IsResetPendingChanged += m_currentlyConnectedDevice_IsResetPendingChanged;
                        ConnectDevice(key, false);
                        // The first matching device wins. Devices after it in the list are not
                        // examined, so none of them can be marked for removal in this pass.
                        break;
                    }

                    // Since this specific device isn't connectable (there could be other Ethernet devices of the same
                    // hardware type with different metafiles).  We consider it for removal if we are monitoring
                    // and all other conditions are met.
                    if (m_mainDeviceMetafileName != key.MetafileName)
                    {
                        // A device with the right serial number is dropped from the list when its
                        // stored metafile name maps, through the compatibility cache, to the name
                        // this device now reports. The stored field already holds the mapped
                        // value.
                        if (m_mainDeviceMetafileName == m_compatibilityCache.ObtainCompatibleMetadata(key.MetafileName))
                            itemsToRemove.Add(device);
                    }
                }
            }

            // Remove devices identified
            foreach (EthernetDevice itemToRemove in itemsToRemove)
            {
                // Removal runs after the loop because removing from m_devices inside its foreach
                // would make the enumerator throw. With detach false the device is only taken off
                // the list, since it is not the connected one.
                Remove(itemToRemove, false);
            }
        }

        /// <summary>
        /// Attempts to connect to an auxiliary device if one expected.
        /// </summary>
        private void TryToConnectAuxiliaryDevice()
        {
            // Check for devices
            foreach (var device in m_auxiliaryDevices)
            {
                var key = device.Key;

                // The first auxiliary device whose key name equals the reported device type is
                // connected.
                if (key.Name == m_auxiliaryDeviceType)
                {
                    // Assume we're going to connect to this device
                    m_currentlyConnectedAuxiliaryDevice = device;
                    ConnectAuxiliaryDevice(key, false);
                    break;
                }
            }
        }

        /// <summary>
        /// Connects the device.
        /// </summary>
        /// <param name="key">The Ethernet device key.</param>                
        /// <param name="reconnecting"><c>true</c> to reconnect rather than just connect.</param>
        private void ConnectDevice(DeviceKey key, bool reconnecting)
        {
            bool ancillaryDeviceConnected = false;
            var reconnectingString = reconnecting ? "Reconnecting" : "Connecting";

            // Reconnecting disconnects the device object first, so the fresh details replace the
            // old ones.
            if (m_mainDeviceDetected)
            {
                // Perform secondary reconnect if we are expecting one.
                if (reconnecting)
                    m_currentlyConnectedDevice.Disconnect();

                // Log
                Log.Add(Severity.Warning, m_logSource, "{0} device: {1} {2}", reconnectingString, key, m_mainDeviceMetafileName);
                Log.Add(Severity.Warning, m_logSource, "Setup GUID: {0}", m_setupIdentifier);

                // Display only if variants are supported
                if (m_supportsVariants)
                {
                    Log.Add(Severity.Warning, m_logSource, "Boot Code: {0}", m_bootVersion);
                    Log.Add(Severity.Warning, m_logSource, "OS Code: {0}", m_osVersion);
                    Log.Add(Severity.Warning, m_logSource, "Application Code: {0} {1}", m_deviceName, m_applicationVersion);
                    Log.Add(Severity.Warning, m_logSource, "Variant: {0}", m_variantName);
                }

                // Every element of m_componentVersions is created as an EthernetDeviceComponent in
                // OnRead, so the Cast succeeds. The set is assigned before any detection flag can
                // become true, so it is not null here.
                m_currentlyConnectedDevice.ConnectMainDevice(new ConnectedDeviceDetails(m_oSPort, m_setupIdentifier, m_metafileVersion, m_variantName, m_bootVersion, m_osVersion, m_applicationVersion, 
                        m_deviceName, m_supportsVariants, m_mainDeviceMetafileName), new List<EthernetDeviceComponent>(m_componentVersions.Cast<EthernetDeviceComponent>()));

                // The name notwithstanding, this marks that the main device was connected in this
                // call. The ancillary or auxiliary device then gets an empty component list,
                // because the components already went to the main device.
                ancillaryDeviceConnected = true;
            }

            if (m_ancillaryDeviceDetected)
            {
                // We always want to notify the device of ancillary associations so it can update the LastConnectionLocation
                m_currentlyConnectedDevice.SetAncillaryDeviceComponents(m_ancillaryDeviceName,
                    ancillaryDeviceConnected ? new List<EthernetDeviceComponent>() : new List<EthernetDeviceComponent>(m_componentVersions.Cast<EthernetDeviceComponent>()));

                // SPECIAL BEHAVIOR FOR IP-DAMS AS EARLY VERSIONS DO NOT WORK WITH REBOOTS
                if (m_ancillaryCommandPort != 0)
                {
                    Log.Add(Severity.Warning, m_logSource, "{0} ancillary device '{1}' to '{2}'", reconnectingString, m_ancillaryDeviceName, key);
                    // The ancillary device is reached on the device's own address at the command
                    // port taken from the ancillary record.
                    m_currentlyConnectedDevice.AssociateAncillaryDevice(m_ancillaryDeviceName, new IPEndPoint(DeviceEndPoint.Address, m_ancillaryCommandPort));
                }
                else
                {
                    Log.Add(Severity.Warning, m_logSource, "Not {0} to ancillary device '{1}' to '{2}' (port is 0)", reconnectingString, m_ancillaryDeviceName, key);
                }
            }

            if (m_auxiliaryDeviceDetected)
            {
                // Without association support the auxiliary device is only logged, not associated.
                if (m_supportsAssociation)
                {
                    // We always want to notify the device of ancillary associations so it can update the LastConnectionLocation
                    m_currentlyConnectedDevice.SetAuxiliaryDeviceComponents(m_ancillaryDeviceName,
                        ancillaryDeviceConnected ? new List<EthernetDeviceComponent>() : new List<EthernetDeviceComponent>(m_componentVersions.Cast<EthernetDeviceComponent>()));

                    // SPECIAL BEHAVIOR FOR IP-DAMS AS EARLY VERSIONS DO NOT WORK WITH REBOOTS
                    if (m_ancillaryCommandPort != 0)
                    {
                        Log.Add(Severity.Warning, m_logSource, "{0} auxiliary device '{1}' to '{2}'", reconnectingString, m_ancillaryDeviceName, key);
                        m_currentlyConnectedDevice.AssociateAuxiliaryDevice(m_ancillaryDeviceName, new IPEndPoint(DeviceEndPoint.Address, m_ancillaryCommandPort));
                    }
                    else
                    {
                        Log.Add(Severity.Warning, m_logSource, "Not {0} to auxiliary device '{1}' to '{2}' (port is 0)", reconnectingString, m_ancillaryDeviceName, key);
                    }                                        
                }
                else
                {
                    Log.Add(Severity.Warning, m_logSource, "Not {0} to auxiliary device '{1}' to '{2}' (auxiliary device does not support association)", reconnectingString, m_ancillaryDeviceName, key);
                }
            }
            
            if (m_supportsRenaming)
            {
                Log.Add(Severity.Warning, m_logSource, "Renaming supported for device: {0}", key);
            }

            if (m_supportsNetworkAddressChange)
            {
                Log.Add(Severity.Warning, m_logSource, "Network address change supported for device: {0}", key);
            }

            // Display
            if (m_componentVersions != null)
            {
                foreach (var version in m_componentVersions)
                {
                    Log.Add(Severity.Warning, m_logSource, "{0}: {1}", version.Name, version.VersionDescription);
                }
            }
        }

        /// <summary>
        /// Connects the auxiliary device.
        /// </summary>
        /// <param name="key">The Ethernet device key.</param>                
        /// <param name="reconnecting"><c>true</c> to reconnect rather than just connect.</param>
        private void ConnectAuxiliaryDevice(AuxiliaryDeviceKey key, bool reconnecting)
        {
            var reconnectingString = reconnecting ? "Reconnecting" : "Connecting";

            // Auxiliary details are only sent when the latest response identified an auxiliary
            // device and gave a nonzero command port.
            if (m_auxiliaryDeviceDetected)
            {
                // SPECIAL BEHAVIOR FOR IP-DAMS AS EARLY VERSIONS DO NOT WORK WITH REBOOTS
                if (m_ancillaryCommandPort != 0)
                {
                    // Log
                    Log.Add(Severity.Warning, m_logSource, "{0} auxiliary device: {1} ({2})", reconnectingString, key, m_ancillaryDeviceName);

                    // Perform secondary reconnect if we are expecting one.
                    if (reconnecting)
                        m_currentlyConnectedAuxiliaryDevice.Disconnect();

                    // The auxiliary device is given the local interface address selected in
                    // OnTimeout, together with the ports and capabilities cached from the latest
                    // responses.
                    m_currentlyConnectedAuxiliaryDevice.Connect(m_localInterfaceAddress, new ConnectedAuxiliaryDeviceDetails(m_ancillaryDeviceName, m_mainDeviceMetafileName, m_mainDeviceSerialNumber,
                        m_ancillaryCommandPort, m_ancillaryAlternateDataSetPort, true, m_supportsNetworkAddressChange, m_supportsRenaming, m_supportsAssociation, 
                        m_auxiliaryDeviceSerialNumberDetected, m_auxiliaryDeviceSerialNumber), new List<EthernetDeviceComponent>(m_componentVersions.Cast<EthernetDeviceComponent>()));
                }
                else
                {
                    Log.Add(Severity.Warning, m_logSource, "Not {0} to auxiliary device: {1} ({2}) (port is 0)", reconnectingString, key, m_ancillaryDeviceName);
                }
            }

            // Display serial number
            if (m_auxiliaryDeviceSerialNumberDetected)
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
            
            // Display
            if (m_componentVersions != null)
            {
                foreach (var version in m_componentVersions)
                {
                    Log.Add(Severity.Warning, m_logSource, "{0}: {1}", version.Name, version.VersionDescription);
                }
            }
        }

        /// <summary>
        /// Occurs when <see cref="EthernetDevice.IsResetPendingChanged"/> has changed.
        /// </summary>
        private void m_currentlyConnectedDevice_IsResetPendingChanged(object sender, EventArgs e)
        {
            // Example: This happens when a device is in 'update mode' waiting for the update, and we are rebooting the device
            // into 'operational mode', However, we do not receive a disconnect notification because we got a response to a
            // 'Discovery' request that failed to update the state properly. This ensures that, if the device is in update mode,
            // we know it is not connected even though it reported this to us in a discovery response.
            lock (m_lock)
            {
                // A pending reset is only recorded while the main device is detected. Once set,
                // OnTimeout sends a discovery request on every tick instead of waiting for the
                // send interval. The flag stays set until a response reports no connected address,
                // which clears it in OnRead.
                if (m_mainDeviceDetected)
                    Interlocked.Exchange(ref m_expectingReset, s_true);
            }
        }
    }
}
