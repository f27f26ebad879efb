/*
 * Runs a repeating UDP discovery cycle on a background thread. Each cycle sends a serialized
 * discovery request to every configured remote address on the discovery port, then parses the
 * replies that arrive. At the start of the next cycle, the collected replies go to subscribers on
 * the creating thread's dispatcher. Socket callbacks push received datagrams into a locked queue
 * and signal the thread, and outgoing requests pass through a second locked queue that the write
 * callback drains. A new cycle starts on the socket's timeout notification, on a network address
 * change, or on a one-second wait during a burst. Dispose stops and joins the thread before
 * releasing the socket and wait handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Qualefen.Chp.Communication.Messages;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using System.Windows.Threading;
using System.IO;

namespace Qualefen.Chp.Communication.Discovery
{
    /// <summary>
    /// Deriving from DispatcherObject ties the object to the dispatcher of the thread that
    /// constructed it, and DiscoveryCycleCompleted is raised on that thread.
    /// </summary>
    internal abstract class DiscoverySocketHandler : DispatcherObject, ISocketNotifications, IDisposable
    {
        /// <summary>
        /// Matches OnDiscoveryCycleCompleted so the discovery thread can post it through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void OnDiscoveryCycleCompletedDelegate(DiscoveryEventArgs e);

        /// <summary>
        /// Passed to the UdpSocket; each OnTimeout notification it produces starts a new discovery
        /// cycle.
        /// </summary>
        private const int s_socketTimeoutMilliseconds = 5000;
        /// <summary>
        /// Wait the thread uses while m_discoveryBursts is above zero, so cycles repeat about once
        /// a second after an address change.
        /// </summary>
        private const int s_burstSocketTimeoutMilliseconds = 1000;
        /// <summary>
        /// A fresh buffer of this size is allocated for each datagram read, which is enough for any
        /// UDP payload.
        /// </summary>
        public const int s_bufferSize = 65536;
        private const string s_source = "Discovery Socket Handler";
        private int m_discoveryPort;

        private readonly bool m_isLittleEndian;
        private UdpSocket m_udpSocket;
        private Thread m_thread;
        /// <summary>
        /// Index 0 in the thread's wait array; only Dispose sets it, to end the thread.
        /// </summary>
        private ManualResetEvent m_dieEvent = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset, so one signal covers any number of packets queued before the thread drains
        /// the queue.
        /// </summary>
        private AutoResetEvent m_dataReceivedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Created signalled so the thread runs a first cycle, and sends requests, as soon as it
        /// starts.
        /// </summary>
        private AutoResetEvent m_timeoutEvent = new AutoResetEvent(true);
        private IPAddress[] m_remoteAddresses;
        private readonly bool m_detectingLegacyPorts;
        private readonly Queue<SocketData> m_incomingData = new Queue<SocketData>();
        /// <summary>
        /// Replies parsed during the current cycle; only the discovery thread touches it, so it
        /// takes no lock.
        /// </summary>
        private readonly List<EthernetDiscoveryDetails> m_discoveryMessages = new List<EthernetDiscoveryDetails>();
        private readonly Queue<SocketData> m_outgoingData = new Queue<SocketData>();
        private bool m_isDisposed;
        /// <summary>
        /// Burst waits left; it is read and changed with Interlocked because the network-change
        /// handler runs on another thread.
        /// </summary>
        private int m_discoveryBursts;

        protected DiscoverySocketHandler(IEnumerable<IPAddress> remoteAddresses, bool detectingLegacyPorts, bool isLittleEndian, int discoveryPort)
        {
            if (remoteAddresses == null)
            {
                throw new ArgumentNullException("remoteAddresses");
            }

            Log.Add(Severity.Debug, s_source, detectingLegacyPorts ? "Starting legacy device discovery" : "Starting device discovery");

            m_remoteAddresses = remoteAddresses.ToArray();
            m_detectingLegacyPorts = detectingLegacyPorts;
            m_isLittleEndian = isLittleEndian;
            m_discoveryPort = discoveryPort; 

            // The thread starts before the socket is assigned, so its first cycle can find
            // m_udpSocket still null, which SendDiscoveryRequest checks for.
            m_thread = new Thread(new ThreadStart(ThreadProcDiscovery))
            {
                Name = detectingLegacyPorts ? "Legacy Discovery thread" : "Discovery thread"
            };
            m_thread.Start();

            m_udpSocket = new UdpSocket(this, s_socketTimeoutMilliseconds, detectingLegacyPorts ? "Legacy UDP Discovery socket" : "UDP Discovery socket");
            // Binds to any local address on a port the system picks, so replies come back to that
            // port.
            m_udpSocket.Initialize(new IPEndPoint(IPAddress.Any, 0), true);

            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~DiscoverySocketHandler()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // Called from the finalizer with disposing false, nothing is released.
            if (disposing)
            {
                Log.Add(Severity.Debug, s_source, "Stopping device discovery");

                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;

                if (m_dieEvent != null)
                {
                    // Stopping and joining the thread first means it has stopped waiting on the
                    // handles before they are closed below.
                    m_dieEvent.Set();

                    if (m_thread != null)
                    {
                        m_thread.Join();
                        m_thread = null;
                    }
                }

                if (m_udpSocket != null)
                {
                    m_udpSocket.Dispose();
                    m_udpSocket = null;
                }

                if (m_dataReceivedEvent != null)
                {
                    m_dataReceivedEvent.Close();
                    m_dataReceivedEvent = null;
                }

                if (m_timeoutEvent != null)
                {
                    m_timeoutEvent.Close();
                    m_timeoutEvent = null;
                }

                if (m_dieEvent != null)
                {
                    m_dieEvent.Close();
                    m_dieEvent = null;
                }

                // Checked by OnDiscoveryCycleCompleted, so cycle events already posted to the
                // dispatcher are dropped after disposal.
                m_isDisposed = true;

                Log.Add(Severity.Debug, s_source, "Stopped device discovery");
            }
        }

        public event EventHandler<DiscoveryEventArgs> DiscoveryCycleCompleted;
        internal IEnumerable<IPAddress> RemoteAddresses
        {
            set
            {
                // Copies into a new array; SendDiscoveryRequest reads the field once per loop, so
                // a replacement takes effect on the next cycle.
                m_remoteAddresses = value.ToArray();
            }
        }

        private void OnDiscoveryCycleCompleted(DiscoveryEventArgs e)
        {
            if (!m_isDisposed)
            {
                // Throws unless on the dispatcher thread; the discovery thread reaches here only
                // through BeginInvoke.
                Dispatcher.VerifyAccess();

                if (DiscoveryCycleCompleted != null)
                {
                    DiscoveryCycleCompleted(this, e);
                }
            }
        }

        void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // CompareExchange with equal values is an atomic read; a change during a running burst
            // does not restart it.
            if (Interlocked.CompareExchange(ref m_discoveryBursts, 0, 0) == 0)
            {
                Log.Add(Severity.Debug, s_source, "Network Address Change detected for discovery");

                // Wakes the thread, which runs a cycle at once. Each of the next ten loop passes
                // then waits at most one second and counts down from 10 to 0, so about ten more
                // cycles follow roughly a second apart. Data arrivals also use up passes.
                Interlocked.Exchange(ref m_discoveryBursts, 10);

                m_timeoutEvent.Set();
            }
        }

        private byte[] CreateDiscoveryRequest()
        {
            // The serialized bytes depend on m_isLittleEndian.
            var request = new DiscoveryRequestMessage
            {
                Type = DiscoveryRequestMessageType.Discovery,
                ResponseAddress = IPAddress.None,
                ResponsePort = 0,
                ConnectionTimeout = 0
            };

            byte[] byteBuffer;
            using (MemoryStream messageStream = new MemoryStream())
            {
                ByteStreamWriter writer = new ByteStreamWriter(messageStream, this.m_isLittleEndian);
                request.Serialize(writer);
                byteBuffer = messageStream.ToArray();
            }
            return byteBuffer;
        }

        private void SendDiscoveryRequest()
        {
            lock (m_outgoingData)
            {
                foreach (IPAddress remoteAddress in m_remoteAddresses)
                {
                    // A separate buffer per address, so each queued SocketData owns its bytes.
                    var buffer = CreateDiscoveryRequest();
                    if (buffer != null)
                    {
                        // Every remote address gets the request on the same discovery port.
                        m_outgoingData.Enqueue(new SocketData(buffer, buffer.Length, new IPEndPoint(remoteAddress, m_discoveryPort)));
                    }
                }
            }

            // Requests queued while the socket is still null remain in m_outgoingData.
            if (m_udpSocket != null)
            {
                // The actual sends happen in OnWrite, which drains m_outgoingData.
                m_udpSocket.StartWriting();
            }
        }

        private void ThreadProcDiscovery()
        {
            // WaitAny reports the lowest signalled index, so a stop request wins over data, and
            // data wins over a timeout.
            WaitHandle[] waitHandles = new WaitHandle[] { m_dieEvent, m_dataReceivedEvent, m_timeoutEvent };
            bool isExiting = false;

            while (!isExiting)
            {
                int sleepTime;
                // During a burst, every pass waits one second and uses up one count, whichever
                // handle ends the wait; otherwise the thread waits indefinitely.
                if (Interlocked.CompareExchange(ref m_discoveryBursts, 0, 0) > 0)
                {
                    sleepTime = s_burstSocketTimeoutMilliseconds;
                    Interlocked.Decrement(ref m_discoveryBursts);
                }
                else
                {
                    sleepTime = -1;
                }

                int handle = WaitHandle.WaitAny(waitHandles, sleepTime);

                switch (handle)
                {
                    case 0:
                        isExiting = true;
                        break;
                    case 1:
                        {
                            SocketData[] dataPackets;
                            // Copying and clearing under the lock lets OnRead keep queuing while
                            // the packets are parsed.
                            lock (m_incomingData)
                            {
                                dataPackets = new SocketData[m_incomingData.Count];
                                m_incomingData.CopyTo(dataPackets, 0);
                                m_incomingData.Clear();
                            }

                            foreach (SocketData dataPacket in dataPackets)
                            {
                                // Only the received length of the 64 KiB buffer is read.
                                using (MemoryStream messageStream = new MemoryStream(dataPacket.Data, 0, dataPacket.Length, false))
                                {
                                    ByteStreamReader reader = new ByteStreamReader(messageStream, this.m_isLittleEndian);

                                    var response = new DiscoveryResponseMessage();
                                    try
                                    {
                                        response.Deserialize(reader);
                                    }
                                    catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is FormatException || ex is InvalidOperationException || ex is OverflowException)
                                    {
                                        // A malformed packet is logged and skipped without
                                        // affecting the rest of the batch.
                                        Log.Add(Severity.Debug, s_source, "Ignoring malformed discovery response from " + dataPacket.EndPoint + ": " + ex.Message);
                                        continue;
                                    }

                                    bool isRouteFound = false;
                                    IPAddress localAddress = null;
                                    try
                                    {
                                        // Finds which local address routes to the sender; an
                                        // InvalidOperationException from the lookup counts as no
                                        // route.
                                        isRouteFound = Routing.GetLocalAddressForDestination(dataPacket.EndPoint.Address, out localAddress);
                                    }
                                    catch (InvalidOperationException)
                                    {
                                    }

                                    // With no route, a null address or the broadcast address, the
                                    // reply is recorded with IPAddress.None as its local address.
                                    if (!isRouteFound || localAddress == null || localAddress.Equals(IPAddress.Broadcast))
                                    {
                                        localAddress = IPAddress.None;
                                    }

                                    m_discoveryMessages.Add(new EthernetDiscoveryDetails(localAddress, dataPacket.EndPoint.Address, response));
                                }
                            }
                        }
                        break;
                    case 2:
                    case (WaitHandle.WaitTimeout):
                        {
                            // The list is copied before it is cleared, so the event carries the
                            // replies gathered since the previous cycle; on the first cycle it is
                            // empty.
                            var eventArgs = new DiscoveryEventArgs(new List<EthernetDiscoveryDetails>(m_discoveryMessages));
                            m_discoveryMessages.Clear();

                            // The new request goes out before the results are posted, and replies
                            // to it fill m_discoveryMessages for the next cycle.
                            SendDiscoveryRequest();

                            // Posted asynchronously, so the discovery thread never blocks on the
                            // dispatcher.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OnDiscoveryCycleCompletedDelegate(OnDiscoveryCycleCompleted), eventArgs);
                        }
                        break;
                    default:
                        throw new InvalidOperationException("Invalid wait handle array index");
                }
            }
        }

        #region ISocketNotifications Members

        /// <summary>
        /// Connection notifications need no handling here.
        /// </summary>
        void ISocketNotifications.OnConnect(object sender)
        { }

        void ISocketNotifications.OnConnectFailed(object sender, SocketException exception)
        { }

        void ISocketNotifications.OnDisconnect(object sender)
        { }

        unsafe void ISocketNotifications.OnRead(object sender)
        {
            int bytesRead;

            // Reads until the socket reports no more data. Each read gets a fresh buffer because
            // the queued SocketData keeps a reference to it.
            do
            {
                byte[] buffer = new byte[s_bufferSize];
                IPEndPoint ipEndPoint;

                // The buffer is pinned because UdpSocket.Read takes a raw pointer.
                fixed (byte* pinnedBuffer = &buffer[0])
                {
                    bytesRead = m_udpSocket.Read(pinnedBuffer, 0, s_bufferSize, out ipEndPoint);
                }

                if (bytesRead > 0)
                {
                    lock (m_incomingData)
                    {
                        m_incomingData.Enqueue(new SocketData(buffer, bytesRead, ipEndPoint));
                        this.m_dataReceivedEvent.Set();
                    }
                }
            } while (bytesRead > 0);
        }

        void ISocketNotifications.OnTimeout(object sender)
        {
            // The null check covers a notification that arrives while Dispose is clearing the
            // fields.
            if (m_timeoutEvent != null)
            {
                this.m_timeoutEvent.Set();
            }
        }

        unsafe void ISocketNotifications.OnWrite(object sender)
        {
            while (true)
            {
                SocketData socketData = null;

                lock (m_outgoingData)
                {
                    // Takes one item per lock, so the lock is not held during the socket write.
                    if (m_outgoingData.Count > 0)
                    {
                        socketData = m_outgoingData.Dequeue();
                    }
                }

                if (socketData == null)
                {
                    break;
                }

                fixed (byte* pData = &socketData.Data[0])
                {
                    // Writes the whole array, which for requests built by SendDiscoveryRequest
                    // equals the stored length.
                    m_udpSocket.Write(pData, 0, socketData.Data.Length, socketData.EndPoint);
                }
            }
        }

        #endregion
    }
}
