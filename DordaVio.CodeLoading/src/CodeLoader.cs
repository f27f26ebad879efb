/*
 * Loads code onto a device: Start binds a UDP control socket and a TftpServer to one IPv4 adapter,
 * and Start must run before any send. SendFile and SendStream register the stream under the target
 * file name, hash it with MD5 and build an InitiateCodeLoadRq that gives the device the length,
 * the digest and the TFTP server's endpoint. The calling thread then blocks until OnRead parses
 * the device's InitiateCodeLoadResponse, or until InitialResponseTimeout runs out, while OnWrite
 * sends the request when the socket reports it can write. The device then fetches the file over
 * TFTP. The server looks the stream up by name through OnGetFileStream, and its Progress and
 * Complete events are re-raised from this object. Stop disposes every registered stream and both
 * sockets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using DordaVio.Sockets;
using Qualefen.Chp.Communication;

namespace DordaVio.CodeLoading
{
    /// <summary>
    /// A service for loading code to the device.
    /// This class initiates code loads and then spawns a TftpServer in order to send the code files.
    /// </summary>
    public class CodeLoader : ICodeLoader, ISocketNotifications, IFileStreamProvider
    {
        /// <summary>
        /// Milliseconds to wait for the device's answer to a code load request.
        /// </summary>
        public static readonly int DefaultInitialResponseTimeout = 5000;

        /// <summary>
        /// Control socket for request and response messages. It is null until Start creates it, and
        /// SendStream uses that null to detect that Start has not been called.
        /// </summary>
        private UdpSocket m_udpSocket;
        /// <summary>
        /// Request waiting to be sent. OnWrite serializes it and clears it, so each request goes
        /// out once.
        /// </summary>
        private InitiateCodeLoadRq m_pendingWrite;
        /// <summary>
        /// Destination OnWrite uses for the pending request.
        /// </summary>
        private IPEndPoint m_targetDevice;
        /// <summary>
        /// Set by OnRead once any response parses, and reset before each request so an earlier
        /// response cannot end a new wait.
        /// </summary>
        private readonly ManualResetEvent m_responseReceived = new ManualResetEvent(false);

        private TftpServer m_tftpServer;
        /// <summary>
        /// Maps each target file name to its source stream. The TFTP server asks for a file by that
        /// same name, so the key must match what the device requests.
        /// </summary>
        private Dictionary<string, Stream> m_streamMapping;

        /// <summary>
        /// Contruct a new CodeLoder
        /// </summary>
        [Obsolete("The version that supplies the endianness of the device should be used")]
        public CodeLoader() : this(false) { }

        /// <summary>
        /// Contruct a new CodeLoader
        /// </summary>
        /// <param name="isLittleEndian">True if the device is little-endian</param>
        public CodeLoader(bool isLittleEndian)
        {
            // The parameterless constructor passes false here, so it treats the device as
            // big-endian.
            IsLittleEndian = isLittleEndian;
            InitialResponseTimeout = DefaultInitialResponseTimeout;
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // Dispose and Stop do the same work, so streams and sockets are released either way.
            Stop();
        }

        /// <summary>
        /// Gets whether the device is little-endian
        /// </summary>
        public bool IsLittleEndian { get; private set; }

        /// <summary>
        /// Gets whether a stream is currently being sent
        /// </summary>
        public bool IsSending { get { return (m_tftpServer != null && m_tftpServer.IsSending); } }
        /// <summary>
        /// Gets/sets the initial response timeout for code load requests (ms)
        /// </summary>
        public int InitialResponseTimeout { get; set; }
        /// <summary>
        /// Gets/sets whether verbose output is produce
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// Occurs when progress is made during sending a stream
        /// </summary>
        public event EventHandler<ProgressEventArgs> Progress;
        /// <summary>
        /// Occurs when an error occurs
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;
        /// <summary>
        /// Occurs when transmitting a streams has completed
        /// </summary>
        public event EventHandler<CompleteEventArgs> Complete;

        /// <summary>
        /// Start the code loader
        /// </summary>
        /// <param name="localAdapter">The local adapter to communicate on</param>
        /// <param name="tftpPort">The port for the TFTP server to use</param>
        public void Start(IPAddress localAdapter, int tftpPort)
        {
            if (localAdapter == null)
            {
                throw new ArgumentNullException("localAdapter");
            }
            // The request carries the TFTP server address as IPv4, and an IPv4 address is exactly
            // 4 bytes.
            if (localAdapter.GetAddressBytes().Length != 4)
            {
                throw new ArgumentException("Adapter must be an IPv4 address", "localAdapter");
            }
            // Restarting would call Stop, which disposes the streams of a transfer still in
            // progress, so the restart is refused.
            if ((m_tftpServer != null) && m_tftpServer.IsSending)
            {
                throw new InvalidOperationException("Another send is already taking place");
            }

            // Ensure all sockets are shut down first
            Stop();

            // Create a new stream store
            m_streamMapping = new Dictionary<string, Stream>();

            // Initialise UDP socket for communicating with the device
            try
            {
                m_udpSocket = new UdpSocket(this, -1, "CodeLoaderUdp");
                m_udpSocket.Initialize(new IPEndPoint(localAdapter, 0));
            }
            catch (SocketException ex)
            {
                // Socket failures are reported through Error and not thrown, so Start returns
                // normally.
                if (Error != null) Error(this, new ErrorEventArgs("Failed to initialize UDP socket. (" + ex.Message + ")"));
            }

            // The TFTP server is created only when a control socket exists.
            if (m_udpSocket != null)
            {
                // Start the TFTP server on the requested port
                try
                {
                    // Verbose is copied once here, so setting Verbose after Start does not reach
                    // the server.
                    m_tftpServer = new TftpServer(this)
                    {
                        Verbose = Verbose
                    };
                    m_tftpServer.Start(new IPEndPoint(localAdapter, tftpPort));
                    m_tftpServer.Progress += new EventHandler<ProgressEventArgs>(m_tftpServer_Progress);
                    m_tftpServer.Complete += new EventHandler<CompleteEventArgs>(m_tftpServer_Complete);
                }
                catch (SocketException ex)
                {
                    if (Error != null) Error(this, new ErrorEventArgs("Failed to initialize TFTP server. (" + ex.Message + ")"));
                }
            }
        }

        /// <summary>
        /// Stop the code loader
        /// </summary>
        public void Stop()
        {
            // Dispose all streams
            if (m_streamMapping != null)
            {
                // The loader owns every registered stream, including ones callers passed to
                // SendStream, and closes them all here.
                foreach (var s in m_streamMapping.Values)
                {
                    // Closes the file (as we opened it)
                    s.Dispose();
                }
                m_streamMapping.Clear();
                m_streamMapping = null;
            }

            // Stop the TFTP server
            if (m_tftpServer != null)
            {
                m_tftpServer.Stop();
                // Removing a handler with a new delegate works because delegates to the same
                // method on the same target compare equal.
                m_tftpServer.Progress -= new EventHandler<ProgressEventArgs>(m_tftpServer_Progress);
                m_tftpServer.Complete -= new EventHandler<CompleteEventArgs>(m_tftpServer_Complete);

                m_tftpServer = null;
            }

            // Shut down the UDP socket
            if (m_udpSocket != null)
            {
                m_udpSocket.Dispose();
                m_udpSocket = null;
            }
        }
        
        /// <summary>
        /// Send a file the device
        /// </summary>
        /// <param name="targetDevice">The device to send to</param>
        /// <param name="targetFile">The filename to use</param>
        /// <param name="sourceFile">The file to send</param>
        public void SendFile(IPEndPoint targetDevice, string sourceFile, string targetFile, string sectionName)
        {
            if (string.IsNullOrEmpty(sourceFile))
            {
                throw new ArgumentNullException("sourceFile");
            }
            // The stream opened here is owned by the mapping and is closed only by Stop.
            var stream = File.OpenRead(sourceFile);
            SendStream(targetDevice, stream, targetFile, sectionName);
        }
        
        /// <summary>
        /// Send a stream to the device
        /// </summary>
        /// <param name="targetDevice">The device to send to</param>
        /// <param name="targetFile">The file to send to</param>
        /// <param name="sourceStream">The stream to send</param>
        public void SendStream(System.Net.IPEndPoint targetDevice, Stream sourceStream, string targetFile, string sectionName)
        {
            if (targetDevice == null)
            {
                throw new ArgumentNullException("targetDevice");
            }
            if (sourceStream == null)
            {
                throw new ArgumentNullException("sourceStream");
            }
            if (string.IsNullOrEmpty(targetFile))
            {
                throw new ArgumentNullException("targetFile");
            }
            if (m_udpSocket == null)
            {
                throw new InvalidOperationException("Start has not been called");
            }
            // When the server is not running, the failure is reported through Error and no
            // exception is thrown.
            if (m_tftpServer.IsRunning)
            {
                // Reading Length requires a stream that supports seeking.
                long filelen = sourceStream.Length;
                // The allowed range is 1 to uint.MaxValue bytes because the request carries the
                // length as a uint.
                if (filelen <= 0)
                {
                    throw new ArgumentException("The file is empty", "sourceStream");
                }
                else if (filelen > uint.MaxValue)
                {
                    throw new ArgumentException("The file must have a maximum size of " + uint.MaxValue + " bytes", "sourceStream");
                }

                // ComputeHash reads from the current position to the end, so the stream is rewound
                // first. The TFTP server later seeks to each block itself, so the hash leaving the
                // stream at its end does no harm.
                sourceStream.Seek(0, SeekOrigin.Begin);
                using (var md5 = MD5.Create())
                {
                    byte[] checksum = md5.ComputeHash(sourceStream);
                    // The stream is registered before the request goes out so that the device's
                    // TFTP read request can already find it.
                    m_streamMapping[targetFile] = sourceStream;
                    // Blocks the caller for up to InitialResponseTimeout milliseconds.
                    PrepareForFileRequest(targetDevice, targetFile, sectionName, filelen, checksum);
                }
            }
            else
            {
                if (Error != null) Error(this, new ErrorEventArgs("TFTP server is not running."));
            }
        }

        private void PrepareForFileRequest(System.Net.IPEndPoint targetDevice, string targetFile, string sectionName, long fileLength, byte[] md5Digest)
        {
            // Advertises the TFTP server's actual local endpoint. The port is narrowed to ushort
            // for the message.
            m_pendingWrite = new InitiateCodeLoadRq(
                sectionName,
                md5Digest,
                (uint)fileLength,
                m_tftpServer.LocalEndPoint.Address,
                (ushort)m_tftpServer.LocalEndPoint.Port,
                targetFile);

            m_targetDevice = targetDevice;

            // Reset happens before the write starts so that only a response to this request can
            // release the wait.
            m_responseReceived.Reset();
            m_udpSocket.StartWriting();
            // A timeout is only reported. The stream stays registered, so the device can still
            // fetch it until Stop.
            if (!m_responseReceived.WaitOne(InitialResponseTimeout))
            {
                if (Error != null) Error(this, new ErrorEventArgs("Failed to initiate code loading (Timed out waiting for response)."));
            }
        }

        void m_tftpServer_Progress(object sender, ProgressEventArgs e)
        {
            if (Progress != null) Progress(this, e);
        }

        void m_tftpServer_Complete(object sender, CompleteEventArgs e)
        {
            if (Complete != null) Complete(this, e);
        }

        #region IFileStreamProvider

        /// <inheritdoc />
        public Stream OnGetFileStream(string fileName, string mode)
        {
            // Returns null for an unknown name, which makes the TFTP server abort the transfer
            // with "Failed to open". The mode is ignored.
            Stream s;
            m_streamMapping.TryGetValue(fileName, out s);
            return s;
        }

        #endregion IFileStreamProvider

        #region ISocketNotifications

        /// <inheritdoc />
        public void OnConnect(object sender) { }

        /// <inheritdoc />
        public void OnConnectFailed(object sender, SocketException exception) { }

        /// <inheritdoc />
        public void OnDisconnect(object sender) { }

        /// <inheritdoc />
        public void OnTimeout(object sender) { }

        /// <inheritdoc />
        public unsafe void OnRead(object sender)
        {
            // Notifications from any other sender are ignored.
            if (sender == m_udpSocket)
            {
                var data = new byte[1024];
                IPEndPoint remote = null;

                int read;
                fixed (byte* dataptr = &data[0])
                {
                    read = m_udpSocket.Read(dataptr, 0, 1024, out remote);
                }

                if (read > 0)
                {
                    // Expecting a response message
                    InitiateCodeLoadResponse response = null;
                    // The reader spans the whole 1024-byte buffer, not just the bytes read.
                    using (var ms = new MemoryStream(data, 0, data.Length, false))
                    {
                        var reader = new ByteStreamReader(ms, IsLittleEndian);
                        try
                        {
                            response = new InitiateCodeLoadResponse(reader);
                        }
                        catch (InvalidDataException)
                        {
                            response = null;
                        }
                    }

                    if (response != null)
                    {
                        // OSError.None means the device accepted the request. Every other code is
                        // turned into an Error event message.
                        if (response.Error != OSError.None)
                        {
                            if (Error != null)
                            {
                                switch (response.Error)
                                {
                                    case OSError.NoEntity:
                                        Error(this, new ErrorEventArgs("Device Error: The section name is not recognised by this device."));
                                        break;
                                    case OSError.TooBig:
                                        Error(this, new ErrorEventArgs("Device Error: The file size specified is larger than the maximum permitted."));
                                        break;
                                    case OSError.PermissionDenied:
                                        Error(this, new ErrorEventArgs("Device Error: The entity is write protected or locked."));
                                        break;
                                    case OSError.OperationUnsupported:
                                        Error(this, new ErrorEventArgs("Device Error: The operation is not supported on this device."));
                                        break;
                                    case OSError.Busy:
                                        Error(this, new ErrorEventArgs("Device Error: A programming operation is already in progress."));
                                        break;
                                    case OSError.ResourceTemporarilyUnavailable:
                                        Error(this, new ErrorEventArgs("Device Error: Firmware update failed. Please try again."));
                                        break;
                                    default:
                                        // The default case prefers the text the device sent, which
                                        // is present for AckWithErrorString messages, and
                                        // otherwise uses the enum name.
                                        if (!string.IsNullOrEmpty(response.ErrorString))
                                        {
                                            Error(this, new ErrorEventArgs(string.Format("Device Error: {0}.", response.ErrorString)));
                                        }
                                        else
                                        {
                                            Error(this, new ErrorEventArgs(string.Format("Device Error: {0}.", response.Error)));
                                        }
                                        break;
                                }
                            }
                        }

                        // Both accepted and rejected responses release the waiting
                        // PrepareForFileRequest.
                        m_responseReceived.Set();
                    }
                }
            }
        }

        /// <inheritdoc />
        public unsafe void OnWrite(object sender)
        {
            if (sender == m_udpSocket)
            {
                // Write notifications with no pending request do nothing.
                if (m_pendingWrite != null)
                {
                    var data = new byte[0];
                    using (var ms = new MemoryStream())
                    {
                        var writer = new ByteStreamWriter(ms, IsLittleEndian);
                        m_pendingWrite.Serialize(writer);
                        // Serializes with the device's byte order, so IsLittleEndian must match
                        // the device.
                        data = ms.ToArray();
                    }
                    m_pendingWrite = null;

                    fixed (byte* dataptr = data)
                    {
                        m_udpSocket.Write(dataptr, 0, data.Length, m_targetDevice);
                    }
                    m_pendingWrite = null;
                }
            }
        }

        #endregion ISocketNotifications
    }
}
