/*
 * Polls registered loggers over UDP for background outing summaries and reports replies and
 * timeouts on the dispatcher of the thread that created the handler. Callers add devices with
 * RequestBackgroundOutingData and remove them with RevokeBackgroundOutingData. A worker thread
 * sends periodic requests and decodes the replies that the socket's OnRead callback queues. It
 * counts unanswered requests per device and posts DataReceived for each readable reply and
 * DataTimedOut when a device stops answering. Three collections are shared between threads: the
 * incoming queue, the outgoing queue and the connection list, each locked on itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.Ethernet.Offload.Messages;

namespace DordaVio.Toolset.Ethernet.Offload
{
    class BackgroundOutingSocketHandler : DispatcherObject, ISocketNotifications, IDisposable
    {
        public event EventHandler<BackgroundOutingDataTimedOutEventArgs> DataTimedOut;

        /// <summary>
        /// Reached only through Dispatcher.BeginInvoke from the worker thread. It drops
        /// notifications that arrive after Dispose, and VerifyAccess throws if it is called from
        /// any thread other than the dispatcher's.
        /// </summary>
        private void OnDataTimedOut( BackgroundOutingDataTimedOutEventArgs e )
        {
            if( m_isDisposed )
            {
                return;
            }
            Dispatcher.VerifyAccess();
            DataTimedOut?.Invoke( this, e );
        }

        public event EventHandler<BackgroundOutingDataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Follows the same rules as OnDataTimedOut: it runs on the dispatcher thread and does
        /// nothing after Dispose.
        /// </summary>
        private void OnDataReceived( BackgroundOutingDataReceivedEventArgs e )
        {
            if( m_isDisposed )
            {
                return;
            }
            Dispatcher.VerifyAccess();
            DataReceived?.Invoke( this, e );
        }

        const string s_source = "Background Outing Socket Handler";
        const int s_socketTimeoutMilliseconds = 5000;
        /// <summary>
        /// A device times out once more than this many requests are unanswered, that is, after the
        /// fourth unanswered send.
        /// </summary>
        const int s_requestAttempts = 3;
        /// <summary>
        /// DateTime ticks are 100-nanosecond units, so this interval is 2 seconds and the initial
        /// interval below is 0.5 seconds.
        /// </summary>
        const long s_requestIntervalInTicks = 20000000;
        const long s_initialRequestIntervalInTicks = 5000000;
        const int s_bufferSize = 65536;
        Thread m_thread;
        UdpSocket m_udpSocket;
        bool m_isDisposed;
        /// <summary>
        /// Holds datagrams queued by OnRead and drained by the worker thread; it is locked on
        /// itself.
        /// </summary>
        readonly Queue<SocketData> m_incomingData = new Queue<SocketData>();
        /// <summary>
        /// Holds request datagrams queued by the worker and drained by OnWrite; it is locked on
        /// itself.
        /// </summary>
        readonly Queue<SocketData> m_outgoingData = new Queue<SocketData>();
        /// <summary>
        /// Registered devices, touched both by callers and by the worker, so every access locks the
        /// list.
        /// </summary>
        List<BackgroundOutingConnection> m_backgroundOutingConnections = new List<BackgroundOutingConnection>();
        ManualResetEvent m_dieEvent = new ManualResetEvent( false );
        /// <summary>
        /// This event resets automatically, so several datagrams may produce a single wake-up; the
        /// worker therefore drains the whole queue each time it wakes.
        /// </summary>
        AutoResetEvent m_dataReceivedEvent = new AutoResetEvent( false );

        public BackgroundOutingSocketHandler()
        {
            Log.Add( Severity.Info, s_source, "Starting background outing data" );
            m_thread = new Thread( ThreadProcBackgroundOutingData ) { Name = "Background outing data thread" };
            m_thread.Start();
            m_udpSocket = new UdpSocket( this, s_socketTimeoutMilliseconds, "Background outing data thread" );
            // Port 0 lets the system choose a local port, and IPAddress.Any binds to every local
            // address.
            m_udpSocket.Initialize( new IPEndPoint( IPAddress.Any, 0 ), true );
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        ~BackgroundOutingSocketHandler()
        {
            Dispose( false );
        }

        /// <summary>
        /// Only the disposing path does any work; the finalizer path releases nothing. The die
        /// event is set and the worker joined before the socket and events are released, so the
        /// worker never waits on a closed handle. m_isDisposed is set last and turns any pending
        /// dispatcher callbacks into no-ops.
        /// </summary>
        void Dispose( bool disposing )
        {
            if( disposing )
            {
                Log.Add( Severity.Info, s_source, "Stopping background outing data" );
                if( m_dieEvent != null )
                {
                    m_dieEvent.Set();
                    if( m_thread != null )
                    {
                        m_thread.Join();
                        m_thread = null;
                    }
                }
                if( m_udpSocket != null )
                {
                    m_udpSocket.Dispose();
                    m_udpSocket = null;
                }
                if( m_dataReceivedEvent != null )
                {
                    m_dataReceivedEvent.Close();
                    m_dataReceivedEvent = null;
                }
                if( m_dieEvent != null )
                {
                    m_dieEvent.Close();
                    m_dieEvent = null;
                }
                m_isDisposed = true;
                Log.Add( Severity.Info, s_source, "Stopped background outing data" );
            }
        }

        #endregion
        #region ISocketNotifications implementation

        void ISocketNotifications.OnConnect( object sender )
        { }

        void ISocketNotifications.OnConnectFailed( object sender, SocketException exception )
        { }

        void ISocketNotifications.OnDisconnect( object sender )
        { }

        /// <summary>
        /// Keeps reading datagrams until Read returns zero or less. A new buffer is allocated for
        /// each datagram because the array itself is passed to the worker through the queue.
        /// </summary>
        unsafe void ISocketNotifications.OnRead( object sender )
        {
            int length;
            do
            {
                byte[] data = new byte[ s_bufferSize ];
                IPEndPoint ep;
                fixed( byte* p = &data[ 0 ] )
                {
                    length = m_udpSocket.Read( p, 0, s_bufferSize, out ep );
                }
                if( length > 0 )
                {
                    lock( m_incomingData )
                    {
                        m_incomingData.Enqueue( new SocketData( data, length, ep ) );
                        m_dataReceivedEvent.Set();
                    }
                }
            } while( length > 0 );
        }

        void ISocketNotifications.OnTimeout( object sender )
        { }

        /// <summary>
        /// Sends queued requests one at a time. Each is dequeued under the lock but written outside
        /// it, so the worker can keep queuing while a send is in progress.
        /// </summary>
        unsafe void ISocketNotifications.OnWrite( object sender )
        {
            while( true )
            {
                SocketData outgoingDataPacket = null;
                lock( m_outgoingData )
                {
                    if( m_outgoingData.Count > 0 )
                    {
                        outgoingDataPacket = m_outgoingData.Dequeue();
                    }
                }
                if( outgoingDataPacket == null )
                {
                    break;
                }
                fixed( byte* p = &outgoingDataPacket.Data[ 0 ] )
                {
                    m_udpSocket.Write( p, 0, outgoingDataPacket.Data.Length, outgoingDataPacket.EndPoint );
                }
            }
        }

        #endregion

        /// <summary>
        /// Registers a device only once. A repeat call for an address already present is ignored
        /// and keeps the byte order from the first call. The new entry starts with
        /// RequestTimeInTicks at zero, so the worker sends its first request on its next pass.
        /// </summary>
        public void RequestBackgroundOutingData( IPAddress address, bool isLittleEndian )
        {
            lock( m_backgroundOutingConnections )
            {
                if( !m_backgroundOutingConnections.Any( ( BackgroundOutingConnection connection ) => connection.Address.Equals( address ) ) )
                {
                    Log.Add( Severity.Debug, s_source, "Requesting background outing data for: {0}", address );
                    var connection = new BackgroundOutingConnection
                    {
                        Address = address,
                        IsLittleEndian = isLittleEndian
                    };
                    m_backgroundOutingConnections.Add( connection );
                }
            }
        }

        /// <summary>
        /// Removes the device's entry if there is one; at most one can exist because
        /// RequestBackgroundOutingData rejects duplicates. No DataTimedOut is raised for a revoked
        /// device.
        /// </summary>
        public void RevokeBackgroundOutingData( IPAddress address )
        {
            lock( m_backgroundOutingConnections )
            {
                var connectionToRemove = m_backgroundOutingConnections.Where( ( BackgroundOutingConnection conn ) => conn.Address.Equals( address ) ).FirstOrDefault();
                if( connectionToRemove != null )
                {
                    Log.Add( Severity.Debug, s_source, "Revoking background outing data requests for: {0}", address );
                    m_backgroundOutingConnections.Remove( connectionToRemove );
                }
            }
        }

        /// <summary>
        /// Builds the request bytes in the target device's byte order, with TimeOut and Interval
        /// written as given after the message identifier.
        /// </summary>
        static byte[] CreateBackgroundOutingRequest( bool isLittleEndian )
        {
            BackgroundOutingRequestMessage msg = new BackgroundOutingRequestMessage
            {
                TimeOut = 2500,
                Interval = 500,
            };
            byte[] data;
            using( var stream = new MemoryStream() )
            {
                var writer = new ByteWriter( stream, isLittleEndian );
                msg.Serialize( writer );
                data = stream.ToArray();
            }
            return data;
        }

        /// <summary>
        /// Called by the worker while it holds the connection-list lock. The timestamp and counter
        /// are updated before queuing, so the next pass measures its interval from this send. The
        /// send counts as unanswered until a datagram arrives from that address.
        /// </summary>
        void SendBackgroundOutingRequest( BackgroundOutingConnection backgroundOutingConnection )
        {
            backgroundOutingConnection.RequestTimeInTicks = DateTime.Now.Ticks;
            backgroundOutingConnection.OutstandingRequests++;
            var data = CreateBackgroundOutingRequest( backgroundOutingConnection.IsLittleEndian );
            lock( m_outgoingData )
            {
                m_outgoingData.Enqueue( new SocketData( data, data.Length, new IPEndPoint( backgroundOutingConnection.Address, BackgroundOutingConnection.Port ) ) );
            }
            // m_udpSocket can still be null here, because the constructor starts the worker before
            // it assigns the socket.
            m_udpSocket?.StartWriting();
        }

        /// <summary>
        /// The worker wakes on shutdown, on received data or every 500 ms. It handles the reason it
        /// woke, then runs the retry and timeout check on every pass except the final shutdown
        /// pass.
        /// </summary>
        void ThreadProcBackgroundOutingData()
        {
            // The die event comes first because WaitAny reports the lowest signaled index, so
            // shutdown wins when both events are set.
            WaitHandle[] waitHandles = new WaitHandle[] { m_dieEvent, m_dataReceivedEvent };
            bool isShutdownPending = false;
            while( !isShutdownPending )
            {
                int index = WaitHandle.WaitAny( waitHandles, 500 );
                switch( index )
                {
                    case 0:
                        //
                        // Our die event has been signaled.
                        //
                        isShutdownPending = true;
                        break;

                    case 1:
                        //
                        // New data has been received from a background outing enabled logger.
                        //
                        SocketData[] incomingDataPackets;
                        // The queue is copied and cleared under its lock and then decoded outside
                        // that lock, so OnRead is not blocked while packets are decoded.
                        lock( m_incomingData )
                        {
                            incomingDataPackets = new SocketData[ m_incomingData.Count ];
                            m_incomingData.CopyTo( incomingDataPackets, 0 );
                            m_incomingData.Clear();
                        }
                        lock( m_backgroundOutingConnections )
                        {
                            foreach( var incomingDataPacket in incomingDataPackets )
                            {
                                using( var stream = new MemoryStream( incomingDataPacket.Data, 0, incomingDataPacket.Length, false ) )
                                {
                                    // Datagrams from addresses that are not registered are dropped
                                    // without logging.
                                    var connection = m_backgroundOutingConnections
                                        .Where( ( BackgroundOutingConnection conn ) => conn.Address.Equals( incomingDataPacket.EndPoint.Address ) )
                                        .FirstOrDefault();
                                    if( connection != null )
                                    {
                                        // Any datagram from a registered device resets its retry
                                        // state before decoding, so even an unreadable reply
                                        // counts as an answer.
                                        connection.OutstandingRequests = 0;
                                        connection.ReceivedResponse = true;
                                        ByteReader reader = new ByteReader( stream, connection.IsLittleEndian );
                                        BackgroundOutingSummaryMessage msg = new BackgroundOutingSummaryMessage();
                                        try
                                        {
                                            msg.Deserialize( reader );
                                        }
                                        catch( Exception ex )
                                        {
                                            Log.Add( Severity.Info, s_source, "Discarding unreadable background outing data from: {0}: {1}", connection.Address, ex.Message );
                                            continue;
                                        }
                                        var e = new BackgroundOutingDataReceivedEventArgs( connection.Address, msg );
                                        // Posted asynchronously to the handler's dispatcher; the
                                        // worker does not wait for the subscribers to run.
                                        Dispatcher.BeginInvoke( new OnDataReceivedDelegate( OnDataReceived ), e );
                                    }
                                }
                            }
                        }
                        break;

                    case WaitHandle.WaitTimeout:
                        break;

                    default:
                        throw new InvalidOperationException( "Invalid wait handle array index" );
                }
                if( !isShutdownPending )
                {
                    long timeInTicks = DateTime.Now.Ticks;
                    lock( m_backgroundOutingConnections )
                    {
                        // Walks the list backwards so that RemoveAt does not skip the entry that
                        // follows.
                        for( int i = m_backgroundOutingConnections.Count - 1; i >= 0; --i )
                        {
                            var connection = m_backgroundOutingConnections[ i ];
                            if( connection.OutstandingRequests > s_requestAttempts )
                            {
                                var e = new BackgroundOutingDataTimedOutEventArgs( connection.Address );
                                Dispatcher.BeginInvoke( new OnDataTimedOutDelegate( OnDataTimedOut ), e );
                                m_backgroundOutingConnections.RemoveAt( i );
                                Log.Add( Severity.Info, s_source, "Background outing request timed out for: {0}", connection.Address );
                            }
                            else
                            {
                                // Example: a device that never replies gets its first request at
                                // once, then one roughly every 0.5 seconds. After the fourth send
                                // OutstandingRequests is 4, which exceeds 3 on the next pass and
                                // raises DataTimedOut. Once any reply has arrived, requests go out
                                // every 2 seconds instead.
                                if( timeInTicks - connection.RequestTimeInTicks >= s_requestIntervalInTicks ||
                                    ( !connection.ReceivedResponse && ( timeInTicks - connection.RequestTimeInTicks >= s_initialRequestIntervalInTicks ) ) )
                                {
                                    SendBackgroundOutingRequest( connection );
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-device polling state, touched only while the connection-list lock is held.
        /// </summary>
        class BackgroundOutingConnection
        {
            public const int Port = 49242;

            public IPAddress Address { get; set; }

            public bool IsLittleEndian { get; set; }

            public long RequestTimeInTicks { get; set; }

            public bool ReceivedResponse { get; set; }

            /// <summary>
            /// Incremented by each send and reset to zero by any datagram from Address.
            /// </summary>
            public int OutstandingRequests { get; set; }
        }

        delegate void OnDataReceivedDelegate(BackgroundOutingDataReceivedEventArgs e);
        delegate void OnDataTimedOutDelegate(BackgroundOutingDataTimedOutEventArgs e);
    }
}
