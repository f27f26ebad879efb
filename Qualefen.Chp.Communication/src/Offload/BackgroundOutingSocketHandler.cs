/*
 * Keeps a set of remote addresses subscribed to periodic background outing data over UDP,
 * resending request datagrams on a timer until each address answers or gives up. Callers add and
 * remove addresses with RequestBackgroundOutingData and RevokeBackgroundOutingData, which only
 * edit a locked connection list. A worker thread wakes every 500 ms or when OnRead signals queued
 * datagrams. On each wake it decodes responses from known addresses, then sends requests that are
 * due and drops addresses with too many unanswered requests. Results go back to the creating
 * thread through the Dispatcher as DataReceived and DataTimedOut events. Outgoing datagrams pass
 * through a locked queue that OnWrite drains onto the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using Qualefen.Chp.Communication.Offload.Messages;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;

namespace Qualefen.Chp.Communication.Offload
{
    /// <summary>
    /// Deriving from DispatcherObject ties the instance to the Dispatcher of the thread that
    /// constructs it, and both events are raised only on that thread.
    /// </summary>
    public class BackgroundOutingSocketHandler : DispatcherObject, ISocketNotifications, IDisposable
    {
        private const string s_source = "Background Outing Socket Handler";

        /// <summary>
        /// Passed to the UdpSocket and also divided by 10 to give the worker thread's 500 ms wait,
        /// which sets how finely request timing is checked.
        /// </summary>
        private const int s_socketTimeoutMilliseconds = 5000;

        /// <summary>
        /// A connection is timed out once OutstandingRequests exceeds this, so the fourth
        /// unanswered request is followed by removal on the next pass.
        /// </summary>
        private const int s_requestAttempts = 3;

        /// <summary>
        /// 20,000,000 ticks of 100 ns is 2 s between requests once an address has answered at least
        /// once.
        /// </summary>
        private const long s_requestIntervalInTicks = 20000000;

        /// <summary>
        /// 500 ms retry interval used until the first valid response arrives.
        /// </summary>
        private const long s_initialRequestIntervalInTicks = 5000000;

        /// <summary>
        /// Each read buffer is this size, so a single UDP datagram up to 64 KB fits.
        /// </summary>
        private const int s_bufferSize = 65536;

        /// <summary>
        /// Filled by OnRead on the socket's callback and emptied by the worker thread; every access
        /// is under a lock on the queue itself.
        /// </summary>
        private readonly Queue<SocketData> m_incomingData = new Queue<SocketData>();

        /// <summary>
        /// Filled by the worker thread and drained by OnWrite, locked on the queue itself.
        /// </summary>
        private readonly Queue<SocketData> m_outgoingData = new Queue<SocketData>();

        /// <summary>
        /// Shared monotonic clock for all instances, so request times are immune to wall clock
        /// changes.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

        private Thread m_thread;

        private UdpSocket m_udpSocket;

        private bool m_isDisposed;

        private List<BackgroundOutingConnection> m_backgroundOutingConnections = new List<BackgroundOutingConnection>();

        /// <summary>
        /// Index 0 in the worker's wait array, so a stop request wins over pending data when both
        /// are signalled.
        /// </summary>
        private ManualResetEvent m_dieEvent = new ManualResetEvent(false);

        private AutoResetEvent m_dataReceivedEvent = new AutoResetEvent(false);

        public BackgroundOutingSocketHandler()
        {
            Log.Add(Severity.Information, s_source, "Starting background outing data");
            // The worker starts before m_udpSocket is assigned, which is why
            // SendBackgroundOutingRequest checks the socket for null.
            m_thread = new Thread(ThreadProcBackgroundOutingData) { Name = "Background outing data thread" };
            m_thread.Start();
            m_udpSocket = new UdpSocket(this, s_socketTimeoutMilliseconds, "Background outing data thread");
            // Binding to port 0 lets the operating system choose a local port; responses are
            // matched by sender address, not by port.
            m_udpSocket.Initialize(new IPEndPoint(IPAddress.Any, 0), true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~BackgroundOutingSocketHandler()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only explicit disposal does any work; the finalizer path releases nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Log.Add(Severity.Information, s_source, "Stopping background outing data");
                if (m_dieEvent != null)
                {
                    // The thread must be signalled and joined before the events it waits on are
                    // closed, otherwise WaitAny could hit a closed handle.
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

                if (m_dieEvent != null)
                {
                    m_dieEvent.Close();
                    m_dieEvent = null;
                }

                // Dispatcher callbacks queued before disposal still run, and this flag makes them
                // return without raising events.
                m_isDisposed = true;

                Log.Add(Severity.Information, s_source, "Stopped background outing data");
            }
        }

        public event EventHandler<BackgroundOutingDataTimedOutEventArgs> DataTimedOut;

        private void OnDataTimedOut(BackgroundOutingDataTimedOutEventArgs e)
        {
            if (m_isDisposed)
                return;

            // Throws if the callback somehow runs off the owning Dispatcher thread, since
            // subscribers expect to be called there.
            Dispatcher.VerifyAccess();

            if (DataTimedOut != null)
                DataTimedOut(this, e);
        }

        public event EventHandler<BackgroundOutingDataReceivedEventArgs> DataReceived;

        private void OnDataReceived(BackgroundOutingDataReceivedEventArgs e)
        {
            if (m_isDisposed)
                return;

            Dispatcher.VerifyAccess();

            if (DataReceived != null)
                DataReceived(this, e);
        }

        void ISocketNotifications.OnConnect(object sender)
        {
            // Empty
        }

        void ISocketNotifications.OnConnectFailed(object sender, SocketException exception)
        {
            // Empty
        }

        void ISocketNotifications.OnDisconnect(object sender)
        {
            // Empty
        }

        /// <summary>
        /// Reads datagrams until Read returns zero or less, so one notification can queue several
        /// packets.
        /// </summary>
        unsafe void ISocketNotifications.OnRead(object sender)
        {
            int read;

            do
            {
                // A new array per datagram is required because the queued SocketData keeps the
                // buffer until the worker thread processes it.
                byte[] data = new byte[s_bufferSize];
                IPEndPoint ipEndPoint;

                fixed (byte* pointer = &data[0])
                {
                    read = m_udpSocket.Read(pointer, 0, s_bufferSize, out ipEndPoint);
                }

                if (read > 0)
                {
                    lock (m_incomingData)
                    {
                        m_incomingData.Enqueue(new SocketData(data, read, ipEndPoint));
                        // Signalled under the lock so the worker, which also takes this lock, sees
                        // the enqueued packet when it wakes.
                        m_dataReceivedEvent.Set();
                    }
                }
            }
            while (read > 0);
        }

        void ISocketNotifications.OnTimeout(object sender)
        {
            // Empty
        }

        /// <summary>
        /// Dequeues one datagram at a time and writes outside the lock, so the worker can keep
        /// enqueuing while a write is in progress.
        /// </summary>
        unsafe void ISocketNotifications.OnWrite(object sender)
        {
            while (true)
            {
                SocketData socketData = null;

                lock (m_outgoingData)
                {
                    if (m_outgoingData.Count > 0)
                        socketData = m_outgoingData.Dequeue();
                }

                if (socketData == null)
                    break;

                fixed (byte* pointer = &socketData.Data[0])
                {
                    m_udpSocket.Write(pointer, 0, socketData.Data.Length, socketData.EndPoint);
                }
            }
        }

        /// <summary>
        /// A duplicate address is ignored and keeps its original byte order. A new entry starts
        /// with RequestTimeInTicks of 0 and no outstanding requests, so the worker sends its first
        /// request on its next pass.
        /// </summary>
        public void RequestBackgroundOutingData(IPAddress address, bool isLittleEndian)
        {
            lock (m_backgroundOutingConnections)
            {
                if (!m_backgroundOutingConnections.Any(connection => connection.Address.Equals(address)))
                {
                    Log.Add(Severity.Debug, s_source, "Requesting background outing data for: {0}", address);

                    BackgroundOutingConnection backgroundOutingConnection = new BackgroundOutingConnection
                    {
                        Address = address,
                        IsLittleEndian = isLittleEndian
                    };

                    m_backgroundOutingConnections.Add(backgroundOutingConnection);
                }
            }
        }

        /// <summary>
        /// Removing the entry stops further requests; packets already queued from that address are
        /// then ignored because no connection matches.
        /// </summary>
        public void RevokeBackgroundOutingData(IPAddress address)
        {
            lock (m_backgroundOutingConnections)
            {
                BackgroundOutingConnection backgroundOutingConnection = m_backgroundOutingConnections.Where(conn => conn.Address.Equals(address)).FirstOrDefault();
                if (backgroundOutingConnection != null)
                {
                    Log.Add(Severity.Debug, s_source, "Revoking background outing data requests for: {0}", address);
                    m_backgroundOutingConnections.Remove(backgroundOutingConnection);
                }
            }
        }

        /// <summary>
        /// Monotonic time in 100 ns ticks, offset so a request time of 0 is always due.
        /// </summary>
        private static long GetNowInTicks()
        {
            // With the 2 s offset, a connection created at 0 on a clock reading 0.3 s gives now -
            // 0 = 2.3 s, which is at least the 2 s interval, so it is due at once.
            return s_clock.Elapsed.Ticks + s_requestIntervalInTicks;
        }

        /// <summary>
        /// The message fields are fixed, so requests differ only in the byte order chosen for the
        /// target.
        /// </summary>
        private static byte[] CreateBackgroundOutingRequest(bool isLittleEndian)
        {
            BackgroundOutingRequestMessage backgroundOutingRequestMessage = new BackgroundOutingRequestMessage
            {
                TimeOut = 2500,
                Interval = 500,
            };

            byte[] data;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                ByteStreamWriter writer = new ByteStreamWriter(memoryStream, isLittleEndian);
                backgroundOutingRequestMessage.Serialize(writer);
                data = memoryStream.ToArray();
            }

            return data;
        }

        /// <summary>
        /// Called only by the worker thread while it holds the connection list lock, and it then
        /// takes the outgoing queue lock, so locks are always taken in that order.
        /// </summary>
        private void SendBackgroundOutingRequest(BackgroundOutingConnection backgroundOutingConnection)
        {
            backgroundOutingConnection.RequestTimeInTicks = GetNowInTicks();
            // Each send counts as unanswered until a valid response resets this to zero.
            backgroundOutingConnection.OutstandingRequests++;

            byte[] data = CreateBackgroundOutingRequest(backgroundOutingConnection.IsLittleEndian);

            lock (m_outgoingData)
            {
                m_outgoingData.Enqueue(new SocketData(data, data.Length, new IPEndPoint(backgroundOutingConnection.Address, BackgroundOutingConnection.Port)));
            }

            if (m_udpSocket != null)
                m_udpSocket.StartWriting();
        }

        /// <summary>
        /// Each pass first handles any received data, then runs the schedule, so a response
        /// arriving in the same pass clears the outstanding count before the timeout check.
        /// </summary>
        private void ThreadProcBackgroundOutingData()
        {
            WaitHandle[] waitHandles = new WaitHandle[] { m_dieEvent, m_dataReceivedEvent };
            bool terminate = false;

            while (!terminate)
            {
                int index = WaitHandle.WaitAny(waitHandles, s_socketTimeoutMilliseconds / 10);

                switch (index)
                {
                    case 0:
                        terminate = true;
                        break;

                    case 1:
                        SocketData[] incomingData;
                        // The queue is copied and cleared under its lock so that OnRead is blocked
                        // only briefly while packets are decoded.
                        lock (m_incomingData)
                        {
                            incomingData = new SocketData[m_incomingData.Count];
                            m_incomingData.CopyTo(incomingData, 0);
                            m_incomingData.Clear();
                        }

                        lock (m_backgroundOutingConnections)
                        {
                            foreach (var incomingDataPacket in incomingData)
                            {
                                using (MemoryStream memoryStream = new MemoryStream(incomingDataPacket.Data, 0, incomingDataPacket.Length, false))
                                {
                                    // Packets from addresses with no connection are dropped
                                    // without decoding, since the byte order comes from the
                                    // connection.
                                    var backgroundOutingConnection = m_backgroundOutingConnections.Where(conn => conn.Address.Equals(incomingDataPacket.EndPoint.Address)).FirstOrDefault();

                                    if (backgroundOutingConnection != null)
                                    {
                                        ByteStreamReader reader = new ByteStreamReader(memoryStream, backgroundOutingConnection.IsLittleEndian);

                                        BackgroundOutingSummaryMessage backgroundOutingData = new BackgroundOutingSummaryMessage();

                                        try
                                        {
                                            backgroundOutingData.Deserialize(reader);
                                        }
                                        catch (Exception exception)
                                        {
                                            Log.Add(Severity.Information, s_source, "Discarding malformed background outing data from: {0} ({1})", backgroundOutingConnection.Address, exception.Message);
                                            // A malformed packet leaves the outstanding count
                                            // unchanged, so it does not keep a silent address
                                            // alive.
                                            continue;
                                        }

                                        backgroundOutingConnection.OutstandingRequests = 0;
                                        backgroundOutingConnection.ReceivedResponse = true;

                                        var eventArgs = new BackgroundOutingDataReceivedEventArgs(backgroundOutingConnection.Address, backgroundOutingData);
                                        // The event is marshalled to the owning Dispatcher thread
                                        // asynchronously, so the worker never blocks on
                                        // subscribers.
                                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OnDataReceivedDelegate(OnDataReceived), eventArgs);
                                    }
                                }
                            }
                        }
                        break;

                    default:
                        throw new InvalidOperationException("Invalid wait handle array index");

                    case WaitHandle.WaitTimeout:
                        // Continue
                        break;
                }

                if (!terminate)
                {
                    long now = GetNowInTicks();

                    lock (m_backgroundOutingConnections)
                    {
                        // Iterating backwards keeps indices valid when RemoveAt drops a timed out
                        // connection.
                        for (int i = m_backgroundOutingConnections.Count - 1; i >= 0; i--)
                        {
                            var backgroundOutingConnection = m_backgroundOutingConnections[i];

                            // Before a first response, sends are 500 ms apart, so four unanswered
                            // sends lead to a timeout after about 2 s. After a response the
                            // spacing is 2 s, so an address that falls silent times out after
                            // about 8 s.
                            if (backgroundOutingConnection.OutstandingRequests > s_requestAttempts)
                            {
                                var eventArgs = new BackgroundOutingDataTimedOutEventArgs(backgroundOutingConnection.Address);
                                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OnDataTimedOutDelegate(OnDataTimedOut), eventArgs);
                                m_backgroundOutingConnections.RemoveAt(i);

                                Log.Add(Severity.Information, s_source, "Background outing request timed out for: {0}", backgroundOutingConnection.Address);
                            }
                            else
                            {
                                // The first clause sends every 2 s in steady state; the second
                                // shortens this to 500 ms until the address has answered once,
                                // since ReceivedResponse is never reset.
                                if (now - backgroundOutingConnection.RequestTimeInTicks >= s_requestIntervalInTicks ||
                                   (!backgroundOutingConnection.ReceivedResponse && now - backgroundOutingConnection.RequestTimeInTicks >= s_initialRequestIntervalInTicks))
                                {
                                    SendBackgroundOutingRequest(backgroundOutingConnection);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mutable per address state, read and written only while the connection list lock is held.
        /// </summary>
        private class BackgroundOutingConnection
        {
            public const int Port = 49242;

            public IPAddress Address { get; set; }

            public bool IsLittleEndian { get; set; }

            /// <summary>
            /// Clock value from GetNowInTicks when the last request was sent, or 0 before the first
            /// one.
            /// </summary>
            public long RequestTimeInTicks { get; set; }

            public bool ReceivedResponse { get; set; }

            public int OutstandingRequests { get; set; }
        }

        private delegate void OnDataReceivedDelegate(BackgroundOutingDataReceivedEventArgs e);

        private delegate void OnDataTimedOutDelegate(BackgroundOutingDataTimedOutEventArgs e);
    }
}
