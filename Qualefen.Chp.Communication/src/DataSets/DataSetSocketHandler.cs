using System;
using System.IO;
using System.Net;
using System.Windows.Threading;

using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;

using Qualefen.Chp.Communication.DataSets.Messages;

namespace Qualefen.Chp.Communication.DataSets
{
    /// <summary>
    /// Provides a way of sending and receiving <see cref="DataSetMessage"/>s over
    /// a socket connection.
    /// </summary>
    public class DataSetSocketHandler : DispatcherObject,
        IDataSetSocketHandler, ISocketNotifications, IDisposable
    {
        /// <summary>
        /// Initializes a new instance for a given <paramref name="isLittleEndian"/> value.
        /// </summary>
        /// <param name="isLittleEndian">If true, the endianness of the payload is little-endian, otherwise
        /// it will be big-endian.</param>
        public DataSetSocketHandler(bool isLittleEndian)
        {
            m_dispatcher = Dispatcher.CurrentDispatcher;
            m_isLittleEndian = isLittleEndian;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="DataSetSocketHandler"/>.
        /// </summary>
        public void Dispose()
        {
            // Dispose of managed and unmanaged resources.
            Dispose(true);
            
            // Tell the garbage collector we've already cleaned up
            // and don't need to add this object to the finalization queue.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources belonging to this object.
        /// </summary>
        /// <param name="disposing">Set to true when called by Dispose(), 
        /// false when called by the runtime from inside the finalizer.</param>
        /// <remarks>This method contains functionality from a Microsoft standard
        /// implementation of the IDisposable pattern.</remarks>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                if(m_socket != null)
                {
                    m_socket.Dispose();
                    m_socket = null;
                }

                m_isDisposed = true;
            }
        }

        /// <summary>
        /// <see cref="IPEndPoint"/> of this connection.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get; private set;
        }

        /// <summary>
        /// Starts the socket communication by connecting to a remote end-point.
        /// </summary>
        public void Start(IPEndPoint remoteEndpoint)
        {
            Dispatcher.VerifyAccess();

            if(remoteEndpoint == null)
            {
                throw new ArgumentNullException("remoteEndpoint");
            }

            EndPoint = remoteEndpoint;

            m_socket = new DordaVio.Sockets.Socket(this, -1);
            m_socket.Connect(remoteEndpoint, IPAddress.Any);
        }

        /// <summary>
        /// Starts the socket communication by accepting a connection.
        /// </summary>
        public void Start(ListeningSocket socket)
        {
            Dispatcher.VerifyAccess();

            if(socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            m_socket = socket.Accept(this, -1);
            EndPoint = m_socket.LocalEndPoint;
        }

        public void SendMessage(DataSetMessage message)
        {
            if(message == null)
            {
                throw new ArgumentNullException("message");
            }

            lock(m_sendSyncLock)
            {
                if(m_sendMessageBuffer != null)
                {
                    throw new InvalidOperationException("A message is still being sent.");
                }

                // Serialize the message into a new send buffer.
                using(var ms = new MemoryStream())
                {
                    var bsw = new ByteStreamWriter(ms, m_isLittleEndian);
                    message.Serialize(bsw);
                    m_sendMessageBuffer = ms.ToArray();
                }
                
                m_bytesSent = 0;

                m_dataSetBytesSent = 0;
                m_overheadBytesInMessage = m_sendMessageBuffer.Length;

                StoreDataSetMessage storeDsMsg = message as StoreDataSetMessage;
                if(storeDsMsg != null)
                {
                    m_overheadBytesInMessage -= 
                        storeDsMsg.GetData().Length;
                }

                // Start trying to write to the socket. Depending on the
                // system serialisation timing, the OnWrite function may be
                // being called in another thread as soon as we call StartWriting.
                m_socket.StartWriting();
            }
        }

        void ISocketNotifications.OnConnect(object sender)
        {
            m_dispatcher.BeginInvoke(DispatcherPriority.Normal,
                (Action)delegate { OnSocketConnected(EventArgs.Empty); });
        }

        void ISocketNotifications.OnConnectFailed(object sender, 
            SocketException ex)
        {
            if(ex == null)
            {
                throw new ArgumentNullException("ex");
            }

            if(ex.IsTerminalSocketError)
            {
                Log.Add(Severity.Error, s_logSource, 
                    "Terminal error connecting socket to {0} ({1})",
                    EndPoint, ex.Message);

                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) delegate { OnSocketConnectFailed(EventArgs.Empty); } );
            }
            else
            {
                Log.Add(Severity.Error, s_logSource, 
                    "Socket error connecting socket to {0} ({1})",
                    EndPoint, ex.Message);

                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) delegate { OnSocketDisconnected(EventArgs.Empty); });
            }
        }

        void ISocketNotifications.OnDisconnect(object sender)
        {
            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) delegate { OnSocketDisconnected(EventArgs.Empty); });
        }

        void ISocketNotifications.OnTimeout(object sender)
        {
            throw new InvalidOperationException(
                "This socket does not have a timeout");
        }

        void ISocketNotifications.OnRead(object sender)
        {
            if(m_bytesRead < s_headerLengthBytes)
            {
                // Prime reading of a message. Read enough for a header length
                if(m_readBuffer == null)
                {
                    m_readBuffer = new byte[s_headerLengthBytes];
                    m_bytesRead = 0;
                }

                int bytesRead;
                unsafe
                {
                    fixed(byte *pReadBuffer = m_readBuffer)
                    {
                        bytesRead = m_socket.Read(pReadBuffer, m_bytesRead, s_headerLengthBytes - m_bytesRead);
                    }
                }

                if(bytesRead > 0)
                {
                    m_bytesRead += bytesRead;

                    // If we have enough data to read the header, determine the message
                    // length from its data
                    if(m_bytesRead == s_headerLengthBytes)
                    {
                        uint totalLength = DataSetMessage.GetBodyLengthBytes(m_readBuffer, m_isLittleEndian)
                            + s_headerLengthBytes;

                        // Check if it's only a header-only message...
                        if(totalLength == m_bytesRead)
                        {
                            // We already have all we need. Handle the message.
                            byte[] receivedBuffer = m_readBuffer;
                            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) delegate { ProcessReceivedMessage(receivedBuffer); });

                            m_readBuffer = null;
                            m_bytesRead = 0;
                        }
                        else
                        {
                            // There are more bytes to be read in the payload, prime the
                            // other buffer.
                            byte[] newBuffer = new byte[totalLength];
                            Buffer.BlockCopy(m_readBuffer, 0, newBuffer, 0, s_headerLengthBytes);
                            m_readBuffer = newBuffer;
                        }
                    }
                }
            }
            else
            {
                int bytesRead = ReadFromSocket(m_readBuffer, m_readBuffer.Length - m_bytesRead);
                if(bytesRead > 0)
                {
                    m_bytesRead += bytesRead;

                    // If we have enough data to read the entire payload & header, deserialize
                    // the message and support it.
                    if(m_bytesRead == m_readBuffer.Length)
                    {
                        byte[] receivedBuffer = m_readBuffer;
                        m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) delegate { ProcessReceivedMessage(receivedBuffer); });

                        m_readBuffer = null;
                        m_bytesRead = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Override for OnRead that actually performs the reading from the socket.
        /// </summary>
        /// <param name="messageBuffer"></param>
        /// <param name="bytesToRead"></param>
        protected unsafe virtual int ReadFromSocket(byte[] messageBuffer, int bytesToRead)
        {
            fixed(byte *pReadBuffer = messageBuffer)
            {
                return m_socket.Read(pReadBuffer, m_bytesRead, bytesToRead);
            }
        }

        void ISocketNotifications.OnWrite(object sender)
        {
            // NOTE: Because this is called when the socket is writable, it should NOT block
            // while writing new data to it; it should just write as much data as possible.

            lock(m_sendSyncLock)
            {
                // Try send some data.
                if(m_sendMessageBuffer != null)
                {
                    bool done = false;

                    do
                    {
                        int bytesToSend = m_sendMessageBuffer.Length - m_bytesSent;
                        bytesToSend = Math.Min(s_maxDataChunkBytes, bytesToSend);

                        int bytesSent = 0;
                        try
                        {
                            bytesSent = WriteToSocket(m_sendMessageBuffer, bytesToSend);
                        }
                        catch(SocketException ex)
                        {
                            Log.Add(Severity.Error, s_logSource, 
                                "Socket error sending dataset to {0} ({1})", EndPoint, ex.Message);
                            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) delegate { OnSocketDisconnected(EventArgs.Empty); });
                            done = true;
                        }

                        if(bytesSent > 0)
                        {
                            m_bytesSent += bytesSent;
                            m_dataSetBytesSent = Math.Max(m_bytesSent - m_overheadBytesInMessage, 0);

                            DataSetBytesSentEventArgs sentArgs =
                                new DataSetBytesSentEventArgs(Math.Min(bytesSent, m_dataSetBytesSent));
                            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                            {
                                OnDataSetBytesSent(sentArgs);
                            });

                            if(m_bytesSent == m_sendMessageBuffer.Length)
                            {
                                // Successfully sent the whole payload.
                                done = true;

                                m_bytesSent = 0;
                                m_overheadBytesInMessage = 0;
                                m_sendMessageBuffer = null;

                                OnMessageSent();
                            }
                        }
                        else
                        {
                            done = true;
                        }
                    } while(!done);
                }
            }
        }

        /// <summary>
        /// Called when a message has been successfully sent.
        /// Note this call is not synchronized with a specific sending thread.
        /// </summary>
        protected virtual void OnMessageSent() { }

        /// <summary>
        /// Overrideable method for writing to socket.
        /// </summary>
        protected unsafe virtual int WriteToSocket(byte[] buffer, int bytesToSend)
        {
            fixed(byte *pSendBuffer = buffer)
            {
                return m_socket.Write(pSendBuffer, m_bytesSent, bytesToSend);
            }
        }

        /// <summary>
        /// An object that can be used to lock all state associated with a send.
        /// </summary>
        protected object SendSyncLock
        {
            get
            {
                return m_sendSyncLock;
            }
        }

        #region Events

        /// <summary>
        /// <see cref="SocketConnected"/>
        /// </summary>
        public event EventHandler SocketConnected;

        /// <summary>
        /// <see cref="SocketConnected"/>
        /// </summary>
        private void OnSocketConnected(EventArgs args)
        {
            if(!m_isDisposed)
            {
                Dispatcher.VerifyAccess();

                if(SocketConnected != null)
                {
                    SocketConnected(this, args);
                }
            }
        }

        /// <summary>
        /// <see cref="SocketConnectFailed"/>
        /// </summary>
        public event EventHandler SocketConnectFailed;

        /// <summary>
        /// <see cref="SocketConnectFailed"/>
        /// </summary>
        private void OnSocketConnectFailed(EventArgs args)
        {
            if(!m_isDisposed)
            {
                Dispatcher.VerifyAccess();

                if(SocketConnectFailed != null)
                {
                    SocketConnectFailed(this, args);
                }
            }
        }

        /// <summary>
        /// <see cref="SocketDisconnected"/>
        /// </summary>
        public event EventHandler SocketDisconnected;

        /// <summary>
        /// <see cref="SocketDisconnected"/>
        /// </summary>
        protected void OnSocketDisconnected(EventArgs args)
        {
            if(!m_isDisposed)
            {
                Dispatcher.VerifyAccess();

                if(SocketDisconnected != null)
                {
                    SocketDisconnected(this, args);
                }
            }
        }

        /// <summary>
        /// <see cref="MessageReceived"/>
        /// </summary>
        public event EventHandler<DataSetMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// <see cref="MessageReceived"/>
        /// </summary>
        private void OnMessageReceived(DataSetMessageReceivedEventArgs args)
        {
            Dispatcher.VerifyAccess();

            if(MessageReceived != null)
            {
                MessageReceived(this, args);
            }
        }

        /// <summary>
        /// Invokes a <see cref="MessageReceived"/> event.
        /// </summary>
        /// <param name="data"></param>
        private void ProcessReceivedMessage(byte[] data)
        {
            if(!m_isDisposed)
            {
                Dispatcher.VerifyAccess();

                using(MemoryStream ms = new MemoryStream(data, false))
                {
                    var bsr = new ByteStreamReader(ms, m_isLittleEndian);
                    DataSetMessageReceivedEventArgs args = new DataSetMessageReceivedEventArgs(
                        DataSetMessageFactory.FromStream(bsr));

                    OnMessageReceived(args);
                }
            }
        }

        /// <summary>
        /// <see cref="DataSetBytesSent"/>
        /// </summary>
        public event EventHandler<DataSetBytesSentEventArgs> DataSetBytesSent;

        /// <summary>
        /// <see cref="DataSetBytesSent"/>
        /// </summary>
        private void OnDataSetBytesSent(DataSetBytesSentEventArgs args)
        {
            if(!m_isDisposed && DataSetBytesSent != null)
            {
                DataSetBytesSent(this, args);
            }
        }

        #endregion

        private readonly bool m_isLittleEndian;

        private DordaVio.Sockets.Socket m_socket;
        private byte[] m_readBuffer;
        private int m_bytesRead;
        private bool m_isDisposed;

        private readonly object m_sendSyncLock = new object();
        private byte[] m_sendMessageBuffer;
        private int m_bytesSent;

        /// <summary>
        /// The total number of dataset bytes sent, including those incomplete in the
        /// current message.
        /// </summary>
        private int m_dataSetBytesSent;

        /// <summary>
        /// The number of overhead (header) bytes sent in this message.
        /// </summary>
        private int m_overheadBytesInMessage;

        private const string s_logSource = "DataSetSocketHandler";
        private const int s_maxDataChunkBytes = 16384;
        private const int s_headerLengthBytes = 36;

        private readonly Dispatcher m_dispatcher;
    }
}
