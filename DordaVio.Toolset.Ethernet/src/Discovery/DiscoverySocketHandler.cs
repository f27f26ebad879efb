/*
 * Finds devices by sending a UDP discovery request to each configured address on a background
 * thread, collecting their replies, and reporting the replies gathered in each cycle to the thread
 * that created the handler. The worker thread waits on three events: stop, data received, and
 * cycle due. Socket callbacks and network-change notifications feed it through locked queues and
 * those events. A cycle runs when the socket times out, when a network change starts a burst of
 * one-second cycles, and once right after construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Threading;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.Ethernet.Messages;

#pragma warning disable 618
#pragma warning disable 1591
#pragma warning disable 168
#pragma warning disable 414

namespace DordaVio.Toolset.Ethernet.Discovery
{
    /// <summary>
    /// Deriving from DispatcherObject ties the instance to the dispatcher of the constructing
    /// thread. Results are posted back to that dispatcher, so that thread needs a running
    /// dispatcher loop for the event to fire.
    /// </summary>
    internal sealed class DiscoverySocketHandler : DispatcherObject, ISocketNotifications, IDisposable
    {
        private delegate void OnDiscoveryCycleCompletedDelegate (DiscoveryEventArgs e);

        /// <summary>
        /// Passed to UdpSocket as its timeout; each OnTimeout notification from the socket starts a
        /// new discovery cycle.
        /// </summary>
        private const int s_socketTimeoutMilliseconds           =   5000;
        /// <summary>
        /// Wait timeout used while a burst is active, giving roughly one cycle per second instead
        /// of waiting on the socket.
        /// </summary>
        private const int s_burstSocketTimeoutMilliseconds      =   1000;

        /// <summary>
        /// Port choice: legacy mode always uses 13000; otherwise it depends on the byte order,
        /// 50001 for little-endian and 50000 for big-endian.
        /// </summary>
        private const ushort s_bigEndianRemoteDiscoveryPort     =  50000;
        private const ushort s_legacyRemoteDiscoveryPort        =  13000;
        private const ushort s_littleEndianRemoteDiscoveryPort  =  50001;

        public const int s_bufferSize                           =  65536; // Using 64K as the max size of the data received from the socket to receive an entire frame in one read

        /// <summary>
        /// Index 0 of the wait array; set only by Dispose to stop the worker loop.
        /// </summary>
        private ManualResetEvent m_dieEvent                     = new ManualResetEvent (false);
        private const string s_source                           = "Discovery Socket Handler";
        private EventHandler <DiscoveryEventArgs> m_discoveryCycleCompleted;
        private readonly bool m_isLittleEndian;
        /// <summary>
        /// Index 1 of the wait array; set by OnRead after queuing a datagram.
        /// </summary>
        private AutoResetEvent m_dataReceivedEvent              = new AutoResetEvent (false);
        /// <summary>
        /// Created signalled so the worker's first wait returns at once, sending the first request
        /// without waiting for a socket timeout.
        /// </summary>
        private AutoResetEvent m_timeoutEvent                   = new AutoResetEvent (true);
        private UdpSocket m_udpSocket;
        private Thread m_thread;
        private readonly IEnumerable <IPAddress> m_remoteAddresses;
        private readonly bool m_detectingLegacyPorts;
        /// <summary>
        /// Written by the socket read callback and drained by the worker; every access is under a
        /// lock on the queue itself.
        /// </summary>
        private readonly Queue <SocketData> m_incomingData      = new Queue <SocketData> ();
        /// <summary>
        /// Touched only on the worker thread, so it needs no lock; it holds replies received since
        /// the last cycle.
        /// </summary>
        private readonly List <EthernetDiscoveryDetails> m_discoveryMessages = new List <EthernetDiscoveryDetails> ();
        private readonly Queue <SocketData> m_outgoingData      = new Queue <SocketData> ();
        /// <summary>
        /// Remaining one-second burst waits; zero means no burst. Accessed only through Interlocked
        /// because the network-change callback and the worker both change it.
        /// </summary>
        private int m_discoveryBursts;

        public DiscoverySocketHandler (IEnumerable <IPAddress> remoteAddresses, bool detectingLegacyPorts, bool isLittleEndian)
        {
            if (remoteAddresses == null)
                throw new ArgumentNullException ("remoteAddresses");

            Log.Add(Severity.Debug, s_source, detectingLegacyPorts ? "Starting legacy device discovery" : "Starting device discovery");

            m_remoteAddresses = remoteAddresses;
            m_detectingLegacyPorts = detectingLegacyPorts;
            m_isLittleEndian = isLittleEndian;

            // The thread starts before the socket exists; its first cycle may queue requests
            // before StartWriting can be called.
            m_thread = new Thread(ThreadProcDiscovery) { Name = m_detectingLegacyPorts ? "Legacy Discovery thread" : "Discovery thread" };
            m_thread.Start ();

            m_udpSocket = new UdpSocket(this, s_socketTimeoutMilliseconds, m_detectingLegacyPorts ? "Legacy UDP Discovery socket" : "UDP Discovery socket");
            m_udpSocket.Initialize (new IPEndPoint (IPAddress.Any, 0), true);
            // Detached in Dispose(true); the finalizer path does not detach it.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        public void Dispose ()
        {
            Dispose (true);
            GC.SuppressFinalize (this);
        }

        ~DiscoverySocketHandler ()
        {
            Dispose (false);
        }

        /// <summary>
        /// Only an explicit Dispose releases anything; the finalizer path does nothing.
        /// </summary>
        private void Dispose (bool disposing)
        {
            if (disposing)
            {
                Log.Add(Severity.Debug, s_source, "Stopping device discovery");

                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;

                // The worker is stopped and joined before the socket and events are closed, so the
                // loop never waits on or sets a closed handle.
                if (m_dieEvent != null)
                {
                    m_dieEvent.Set ();

                    if (m_thread != null)
                    {
                        m_thread.Join ();
                        m_thread = null;
                    }
                }

                if (m_udpSocket != null)
                {
                    m_udpSocket.Dispose ();
                    m_udpSocket = null;
                }

                if (m_dataReceivedEvent != null)
                {
                    m_dataReceivedEvent.Close ();
                    m_dataReceivedEvent = null;
                }

                if (m_timeoutEvent != null)
                {
                    m_timeoutEvent.Close ();
                    m_timeoutEvent = null;
                }

                if (m_dieEvent != null)
                {
                    m_dieEvent.Close ();
                    m_dieEvent = null;
                }

                Log.Add (Severity.Debug, s_source, "Stopped device discovery");
            }
        }

        /// <summary>
        /// Subscribe and unsubscribe use a compare-exchange retry loop instead of a lock. A new
        /// combined delegate is built from the value last read and stored only if the field is
        /// unchanged; otherwise the loop retries with the newer value.
        /// </summary>
        public event EventHandler <DiscoveryEventArgs> DiscoveryCycleCompleted
        {
            add
            {
                EventHandler <DiscoveryEventArgs> comparand, exchange;
                exchange = m_discoveryCycleCompleted;
                do
                {
                    comparand = exchange;
                    EventHandler <DiscoveryEventArgs> value2 = (EventHandler <DiscoveryEventArgs>) Delegate.Combine(comparand, value);
                    exchange = System.Threading.Interlocked.CompareExchange <EventHandler<DiscoveryEventArgs>>(ref m_discoveryCycleCompleted, value2, comparand);
                }
                while (exchange != comparand);
            }
            remove
            {
                EventHandler <DiscoveryEventArgs> comparand, exchange;
                exchange = m_discoveryCycleCompleted;
                do
                {
                    comparand = exchange;
                    EventHandler <DiscoveryEventArgs> value2 = (EventHandler <DiscoveryEventArgs>) Delegate.Remove(comparand, value);
                    exchange = System.Threading.Interlocked.CompareExchange <EventHandler<DiscoveryEventArgs>>(ref m_discoveryCycleCompleted, value2, comparand);
                }
                while (exchange != comparand);
            }
        }

        private void OnDiscoveryCycleCompleted (DiscoveryEventArgs e)
        {
            // Throws unless called on the dispatcher thread; the worker reaches it only through
            // Dispatcher.BeginInvoke.
            VerifyAccess ();

            if (m_discoveryCycleCompleted != null)
                m_discoveryCycleCompleted (this, e);
        }

        private void NetworkChange_NetworkAddressChanged (object sender, EventArgs e)
        {
            // A compare-exchange of 0 with 0 is an atomic read. A change during an active burst is
            // ignored, so repeated changes do not extend it.
            int discoveryBursts = Interlocked.CompareExchange (ref m_discoveryBursts, 0, 0);
            if (discoveryBursts == 0)
            {
                Log.Add (Severity.Debug, s_source, "Network Address Change detected for discovery");
                // Ten bursts with a 1000 ms wait each give about ten seconds of fast cycles;
                // signalling the timeout event starts the first cycle now.
                Interlocked.Exchange (ref m_discoveryBursts, 10);
                m_timeoutEvent.Set ();
            }
        }

        /// <summary>
        /// Builds a plain Discovery request with no response address, port or timeout, serialized
        /// in the handler's byte order.
        /// </summary>
        private byte [] CreateDiscoveryRequest ()
        {
            DiscoveryRequestMessage m = new DiscoveryRequestMessage ()
            {
                Type                = DiscoveryRequestMessageType.Discovery,
                ResponseAddress     = IPAddress.None,
                ResponsePort        = 0,
                ConnectionTimeout   = 0
            };

            using (MemoryStream s = new MemoryStream ())
            {
                ByteWriter writer   = new ByteWriter (s, m_isLittleEndian);
                m.Serialize (writer);

                return s.ToArray ();
            }
        }

        private void SendDiscoveryRequest ()
        {
            lock (m_outgoingData)
            {
                foreach (IPAddress a in m_remoteAddresses)
                {
                    // A fresh array is made per address, so each queued SocketData owns its own
                    // buffer.
                    byte [] d           = CreateDiscoveryRequest ();
                    if (d != null)
                    {
                        ushort remoteDiscoveryPort;
                        if (m_detectingLegacyPorts)
                            remoteDiscoveryPort = s_legacyRemoteDiscoveryPort;
                        else
                            remoteDiscoveryPort = m_isLittleEndian ? s_littleEndianRemoteDiscoveryPort : s_bigEndianRemoteDiscoveryPort;
                        m_outgoingData.Enqueue (new SocketData (d, d.Length, new IPEndPoint (a, remoteDiscoveryPort)));
                    }
                }
            }
            // Writing runs through OnWrite, which drains the queue filled above.
            if (m_udpSocket != null)
                m_udpSocket.StartWriting ();
        }

        [SuppressMessage ("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Threading.WaitHandle.#WaitAny(System.Threading.WaitHandle[],System.Int32)")]
        [SuppressMessage ("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])")]
        private void ThreadProcDiscovery ()
        {
            // The array order fixes the WaitAny result: 0 stop, 1 data, 2 cycle due.
            WaitHandle [] waiters = new WaitHandle [3] {m_dieEvent, m_dataReceivedEvent, m_timeoutEvent};
            bool terminate = false;

            while (!terminate)
            {
                // Every loop pass while a burst is active uses the short timeout and uses up one
                // burst. A pass woken by received data also counts, so ten bursts can mean fewer
                // than ten timed cycles.
                int discoveryBursts = Interlocked.CompareExchange (ref m_discoveryBursts, 0, 0);
                int timeout;
                if (discoveryBursts > 0)
                {
                    timeout = s_burstSocketTimeoutMilliseconds;
                    discoveryBursts = Interlocked.Decrement (ref m_discoveryBursts);
                }
                else
                    timeout = -1;

                // Waits forever when no burst is active, so without a burst only the stop, data or
                // timeout events wake the thread.
                int i = WaitHandle.WaitAny (waiters, timeout);

                switch (i)
                {
                    case 0: // EXIT signalled from Dispose

                        terminate = true;
                        break;

                    case 1: // RX signalled

                        SocketData [] q;
                        // The queue is copied and cleared under the lock, then parsed outside it,
                        // so OnRead can keep queuing during deserialization.
                        lock (m_incomingData)
                        {
                            q = new SocketData [m_incomingData.Count];
                            m_incomingData.CopyTo (q, 0);
                            m_incomingData.Clear ();
                        }

                        foreach (SocketData sd in q)
                        {
                            using (MemoryStream s = new MemoryStream (sd.Data, 0, sd.Length, false))
                            {
                                ByteReader reader       = new ByteReader (s, m_isLittleEndian);

                                DiscoveryResponseMessage m = new DiscoveryResponseMessage ();
                                m.Deserialize (reader);
                                bool foundRoute = false;
                                IPAddress localAddressUsed = null;
                                try
                                {
                                    // Finds which local address routes to the responder. A lookup
                                    // that throws InvalidOperationException is treated as having
                                    // no route.
                                    foundRoute = Routing.GetLocalAddressForDestination (sd.EndPoint.Address, out localAddressUsed);
                                }
                                catch (InvalidOperationException)
                                { }
                                // Without a usable route, or when the route resolves to the
                                // broadcast address, IPAddress.None is recorded as the local
                                // address.
                                if (!foundRoute || localAddressUsed == null || localAddressUsed.Equals (IPAddress.Broadcast))
                                    localAddressUsed = IPAddress.None;
                                m_discoveryMessages.Add (new EthernetDiscoveryDetails (localAddressUsed, sd.EndPoint.Address, m));
                            }
                        }
                        break;

                    // 258 is WaitHandle.WaitTimeout, returned when the one-second burst wait
                    // expires with no event set.
                    case 258: // TIMEOUT of the wait (i.e. burst is active)
                    case 2: // TIMEOUT signalled from the socket or a network change

                        // The list is copied before clearing, so the posted event keeps its own
                        // snapshot. It holds replies gathered since the previous request, not
                        // replies to the request sent just below.
                        DiscoveryEventArgs evt = new DiscoveryEventArgs (new List <EthernetDiscoveryDetails> (m_discoveryMessages));
                        m_discoveryMessages.Clear ();

                        SendDiscoveryRequest ();
                        // BeginInvoke queues the event to the owning dispatcher and returns, so
                        // slow subscribers never block the loop.
                        Dispatcher.BeginInvoke (new OnDiscoveryCycleCompletedDelegate (OnDiscoveryCycleCompleted), evt);
                        break;

                    default:

                        // Thrown on the worker thread, where nothing catches it.
                        throw new InvalidOperationException ("Invalid wait handle array index");
                }
            }
        }

        void ISocketNotifications.OnConnect (object sender)
        { }

        void ISocketNotifications.OnConnectFailed (object sender, SocketException exception)
        { }

        void ISocketNotifications.OnDisconnect (object sender)
        { }

        /// <summary>
        /// Drains the socket: it reads until Read returns zero or less, queuing each datagram and
        /// waking the worker.
        /// </summary>
        unsafe void ISocketNotifications.OnRead (object sender)
        {
            int r;

            do
            {
                // A new 64K array per read is needed because the queued SocketData keeps a
                // reference to it; reusing one buffer would overwrite earlier datagrams.
                byte [] d                       = new byte [s_bufferSize];
                IPEndPoint remoteEndPoint;

                fixed (byte * buf = &d [0]) // Avoid double-copying. Doing this allows the packet to be directly written to the heap
                    r                           = m_udpSocket.Read (buf, 0, s_bufferSize, out remoteEndPoint);

                // A zero or negative count ends the loop without queuing anything.
                if (r > 0)
                    lock (m_incomingData)
                    {
                        SocketData sd           = new SocketData (d, r, remoteEndPoint);
                        m_incomingData.Enqueue (sd);
                        m_dataReceivedEvent.Set ();
                    }
            }
            while (r > 0);
        }

        /// <summary>
        /// The null check covers a callback arriving after Dispose has closed and cleared the
        /// event.
        /// </summary>
        void ISocketNotifications.OnTimeout (object sender)
        {
            if (m_timeoutEvent != null)
                m_timeoutEvent.Set ();
        }

        /// <summary>
        /// Sends every queued request. Each dequeue happens under the lock, but the socket write
        /// happens outside it, so SendDiscoveryRequest is not blocked during I/O.
        /// </summary>
        unsafe void ISocketNotifications.OnWrite (object sender)
        {
            while (true)
            {
                SocketData sd = null;

                lock (m_outgoingData)
                {
                    if (m_outgoingData.Count > 0)
                        sd = m_outgoingData.Dequeue ();
                }

                if (sd == null)
                    break;

                // The whole array length is sent; arrays from CreateDiscoveryRequest are exactly
                // the serialized message.
                fixed (byte * data = &sd.Data [0]) // Avoid double-copying. Doing this writes directly from the heap
                    m_udpSocket.Write (data, 0, sd.Data.Length, sd.EndPoint);
            }
        }
    }
}
