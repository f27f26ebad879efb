/*
 * Serves registered streams to TFTP read requests over one UDP socket, one transfer at a time, and
 * Start must run before any packet is handled. OnRead trims each datagram and ProcessPacket
 * dispatches it on its opcode. A read request resets the transfer state, fetches the stream by
 * name from the IFileStreamProvider, and then either sends an option acknowledgement and waits for
 * ack 0, or sends block 1. Each ack matching the last block sent triggers the next block, until a
 * block shorter than the block size is acknowledged, which raises Complete with success. Socket
 * timeouts resend the last data block up to RetryCount times. Error packets, unsupported packets
 * and failed sends go through Abort, which raises Complete with failure.
 */
using System;
using System.IO;
using System.Net;
using DordaVio.Sockets;

namespace DordaVio.CodeLoading
{
    public class TftpServer : IDisposable, ISocketNotifications
    {
        /// <summary>
        /// TFTP fields are big-endian network byte order.
        /// </summary>
        public static readonly bool IsLittleEndian = false;
        /// <summary>
        /// The standard TFTP port.
        /// </summary>
        public static readonly int DefaultPort = 69;
        public static readonly int DefaultBlockSize = 512;
        /// <summary>
        /// Socket timeout in milliseconds.
        /// </summary>
        public static readonly int DefaultTimeout = 1 * 1000;
        public static readonly int MaxPacketSize = 1432;
        /// <summary>
        /// Leaves 4 bytes for the 2-byte opcode and 2-byte block number, so the largest block is
        /// 1428 bytes.
        /// </summary>
        public static readonly int MaxBlockSize = MaxPacketSize - 4;
        /// <summary>
        /// Percentage points between non-verbose progress events.
        /// </summary>
        public static readonly int ProgressIncrement = 2;
        public static readonly int RetryCount = 10;

        private UdpSocket m_socket;
        /// <summary>
        /// Endpoint of the current client. Acks and errors from any other endpoint are ignored.
        /// </summary>
        private IPEndPoint m_client;

        private readonly IFileStreamProvider m_fileStreamProvider;
        
        private Stream m_fileStream;
        private int m_blockSize = DefaultBlockSize;
        private int m_retries = RetryCount;
        
        /// <summary>
        /// Last data packet sent successfully, kept so it can be resent after a timeout or a stale
        /// ack.
        /// </summary>
        private TftpData m_lastWrite;
        /// <summary>
        /// Starts at -1 so the first block that reaches 1% already differs by 2 points.
        /// </summary>
        private int m_lastProgressNotification = -1;
        private int m_lastAck = -1;
        /// <summary>
        /// Number of the last block sent. It is 0 after an option acknowledgement, so that the
        /// client's ack 0 matches it.
        /// </summary>
        private int m_lastSend = -1;
        private DateTime m_startTime;

        public TftpServer(IFileStreamProvider fileStreamProvider)
        {
            if (fileStreamProvider == null)
            {
                throw new ArgumentNullException("fileStreamProvider");
            }
            m_fileStreamProvider = fileStreamProvider;
        }

        public void Dispose()
        {
            Stop();
        }

        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<CompleteEventArgs> Complete;

        /// <summary>
        /// Gets/Sets whether verbose output is required
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// Gets the local endpoint.
        /// </summary>
        public IPEndPoint LocalEndPoint { get; private set; }

        /// <summary>
        /// Gets whether the server is running.
        /// </summary>
        public bool IsRunning { get { return m_socket != null && LocalEndPoint != null; } }
        
        /// <summary>
        /// Gets whether the server is currently sending a stream.
        /// </summary>
        public bool IsSending { get { return m_fileStream != null; } }

        /// <summary>
        /// Start the TFTP server.
        /// </summary>
        public void Start(IPEndPoint localEndPoint)
        {
            // Ensure all sockets are down
            Stop();

            // Create the underlying UDP socket for the TFTP connection
            m_socket = new UdpSocket(this, DefaultTimeout, "TftpServer");
            m_socket.Initialize(localEndPoint);

            // Read back from the socket and not taken from the argument. CodeLoader sends this
            // address and port to the device.
            LocalEndPoint = m_socket.LocalEndPoint;
        }

        /// <summary>
        /// Stop the TFTP server.
        /// </summary>
        public void Stop()
        {
            if (m_socket != null)
            {
                m_socket.Dispose();
                m_socket = null;
            }
            // Clearing this makes IsRunning false.
            LocalEndPoint = null;

            Reset();
        }
                
        #region ISocketNotifications

        /// <inheritdoc />
        public void OnConnect(object sender) { }

        /// <inheritdoc />
        public void OnConnectFailed(object sender, SocketException exception) { }

        /// <inheritdoc />
        public void OnDisconnect(object sender) { }

        /// <inheritdoc />
        public unsafe void OnRead(object sender)
        {
            if (sender == m_socket)
            {
                // Sized for the largest packet the server accepts, which is 1428 payload bytes
                // plus a 4-byte header.
                var data = new byte[MaxPacketSize];
                IPEndPoint remote = null;
                int read = 0;

                fixed (byte* dataptr = &data[0])
                {
                    read = m_socket.Read(dataptr, 0, MaxPacketSize, out remote);
                }

                if (read > 0)
                {
                    // Trimming makes the stream length equal the packet length, which
                    // TftpRequest's option loop depends on.
                    Array.Resize(ref data, read);
                    ProcessPacket(data, remote);
                }
            }
        }

        /// <inheritdoc />
        public void OnWrite(object sender) { }

        /// <inheritdoc />
        public void OnTimeout(object sender)
        {
            if (sender == m_socket)
            {
                // Only data packets are resent. Nothing happens when no transfer has sent a block.
                if (m_lastWrite != null)
                {
                    if (m_retries > 0)
                    {
                        m_retries--;
                        if (Progress != null)
                        {
                            // Reports the attempt number. For example, with 7 retries left the
                            // message reads "Retry transmitting 3/10".
                            Progress(this, new ProgressEventArgs((int)m_fileStream.Position, (int)m_fileStream.Length, string.Format("Retry transmitting {0}/{1} #{2} (last ack #{3})", RetryCount - m_retries, RetryCount, m_lastSend, m_lastAck)));
                        }
                        SendPacket(m_lastWrite);
                    }
                    else
                    {
                        // After 10 resends with no packet received, the transfer fails with
                        // "Timeout".
                        Abort("Timeout");
                    }
                }
            }
        }

        #endregion

        private void Reset()
        {
            // The stream stays its provider's to dispose (CodeLoader does so at Stop), and a
            // repeated read request gets the same stream again.
            m_fileStream = null;
            m_lastWrite = null;
            m_lastProgressNotification = -1;
            m_lastAck = -1;
            m_lastSend = -1;
        }

        private void ResetOptions()
        {
            m_retries = RetryCount;
            m_blockSize = DefaultBlockSize;
            // Requires a live socket, so this may only run while the server is started.
            m_socket.SetTimeout(DefaultTimeout);
        }

        private void ProcessPacket(byte[] data, IPEndPoint from)
        {
            // Any received packet refills the retry budget.
            m_retries = RetryCount;

            using (var ms = new MemoryStream(data))
            {
                var reader = new ByteStreamReader(ms, IsLittleEndian);
                var opcode = (TftpOpcode)reader.Read<ushort>();

                // Rewinds because each packet constructor reads the opcode again.
                reader.Stream.Position = 0;

                switch (opcode)
                {
                    case TftpOpcode.ReadRequest: ProcessReadRequest(reader, from); break;
                    // This server only sends, so a write request, data or option acknowledgement
                    // from a client ends the current transfer.
                    case TftpOpcode.WriteRequest: Abort(string.Format("Received unsupported write request from {0}", from)); break;

                    case TftpOpcode.Error: ProcessError(reader, from); break;
                    case TftpOpcode.Ack: ProcessAck(reader, from); break;

                    case TftpOpcode.Data: Abort(string.Format("Received data without requesting it from {0}", from)); break;
                    case TftpOpcode.OptionAck: Abort(string.Format("Received unsupported option ack from {0}", from)); break;

                    default: Abort(string.Format("Received unknown message id {0} from {1}", (int)opcode, from)); break;
                }
            }
        }        

        private void ProcessAck(ByteStreamReader reader, IPEndPoint client)
        {
            // Only acks from the current client are handled.
            if (client.Equals(m_client))
            {
                var ack = new TftpAck(reader);
                if (Verbose && IsSending && Progress != null)
                {
                    Progress(this, new ProgressEventArgs((int)m_fileStream.Position, (int)m_fileStream.Length, string.Format("Received ack #{0}", ack.BlockNumber)));
                }

                if (IsSending)
                {
                    // The ack number is recorded for the retry message.
                    m_lastAck = ack.BlockNumber;

                    if (ack.BlockNumber == m_lastSend)
                    {
                        // Send next message
                        if ((m_lastWrite != null) && (m_lastWrite.Data.Length == m_blockSize) || (ack.BlockNumber == 0))
                        {
                            SendDataPacket((ushort)(ack.BlockNumber + 1));
                        }
                        else
                        {
                            // Resets before raising Complete, so IsSending is already false for
                            // handlers.
                            Reset();
                            var ms = (DateTime.Now - m_startTime).TotalMilliseconds;
                            if (Complete != null)
                            {
                                // The time counts from the read request and is rounded to whole
                                // seconds, so 2400 ms gives "2".
                                Complete(this, new CompleteEventArgs(true, string.Format("Successfully sent file in {0}s", (ms / 1000.0).ToString("0"))));
                            }
                        }
                    }
                    else
                    {
                        // Ack was of a previous message - resend the last block
                        if (m_lastWrite != null)
                        {
                            if (Progress != null)
                            {
                                Progress(this, new ProgressEventArgs((int)m_fileStream.Position, (int)m_fileStream.Length, string.Format("Transmitting repeat data #{0}", m_lastWrite.BlockNumber)));
                            }
                            // Acks that do not match the last block sent cause the last data block
                            // to be sent again.
                            SendPacket(m_lastWrite);
                        }
                    }
                }
            }
        }

        private void ProcessError(ByteStreamReader reader, IPEndPoint client)
        {
            if (client.Equals(m_client))
            {
                var error = new TftpError(reader);
                // A client error ends the transfer with the client's code and text.
                Abort(string.Format("Received error {0} ({1})", error.Error, error.ErrorMessage));
            }
        }

        private void ProcessReadRequest(ByteStreamReader reader, IPEndPoint client)
        {
            // A new read request drops any transfer in progress.
            Reset();
            m_startTime = DateTime.Now;

            var request = new TftpRequest(reader);

            if (Progress != null)
            {
                Progress(this,
                    new ProgressEventArgs(0, 100,
                        string.Format("Received read request for \"{0}\" mode {1}{2}",
                            request.FileName,
                            request.Mode,
                            request.HasOptions ? " (configuring options)" : string.Empty)));
            }

            // Assume change of client if we get a new packet while we are not
            // expecting any
            if (!client.Equals(m_client))
            {
                // A different endpoint gets the default block size, timeout and retry count. The
                // same endpoint keeps the block size and timeout set by its earlier request.
                ResetOptions();
            }
            // A null stream means the name is not registered, and the request is aborted.
            m_fileStream = m_fileStreamProvider.OnGetFileStream(request.FileName, request.Mode);
            if (m_fileStream != null)
            {
                m_client = client;
                if (request.HasOptions)
                {
                    // Configure tftp parameters
                    var blockSize = request.BlockSize;
                    if (blockSize != null)
                    {
                        // Requests above 1428 are capped, and the capped value is what the
                        // acknowledgement confirms.
                        if (blockSize > MaxBlockSize)
                        {
                            blockSize = MaxBlockSize;
                        }
                        m_blockSize = blockSize.Value;
                    }

                    var timeout = request.Timeout;
                    // The value is in seconds. 2147483 is the largest that fits in an int once
                    // converted to milliseconds, so larger values are dropped and left out of the
                    // acknowledgement.
                    if (timeout != null && timeout.Value > int.MaxValue / 1000)
                    {
                        timeout = null;
                    }
                    if (timeout != null)
                    {
                        m_socket.SetTimeout(timeout.Value * 1000);
                    }

                    // The client's requested size is echoed unchanged.
                    var transferSize = request.TransferSize;

                    // Send acknowledgement message
                    var opAck = new OptionAck(blockSize, timeout, transferSize);
                    SendPacket(opAck);
                    // The transfer does not begin until the client acks block 0.
                    m_lastSend = 0;
                }
                else
                {
                    // Without options, transmission starts at once with the default or previous
                    // block size.
                    SendDataPacket(1);
                }
            }
            else
            {
                Abort(string.Format("Failed to open \"{0}\"!", request.FileName));
            }
        }

        private void SendDataPacket(ushort blockNumber)
        {
            // Read data from file
            var offset = (blockNumber - 1) * m_blockSize;
            m_fileStream.Seek(offset, SeekOrigin.Begin);

            var remainingBytes = (uint)Math.Max(m_fileStream.Length - m_fileStream.Position, 0);
            // The last block may hold 0 bytes when the file length is an exact multiple of the
            // block size.
            var data = new byte[Math.Min(m_blockSize, remainingBytes)];
            if (remainingBytes > 0)
            {
                m_fileStream.Read(data, 0, data.Length);
            }

            // Recorded even if the send then fails.
            m_lastSend = blockNumber;

            // Send message
            var packet = new TftpData(blockNumber, data);
            if (SendPacket(packet))
            {
                m_lastWrite = packet;
                if (Progress != null)
                {
                    // Percentage sent, capped at 100. For example, 1536 of 10240 bytes gives 15.
                    var progress = (int)Math.Min(((m_fileStream.Position / (double)m_fileStream.Length) * 100.0), 100.0);
                    if (Verbose)
                    {
                        Progress(this, new ProgressEventArgs((int)m_fileStream.Position, (int)m_fileStream.Length, string.Format("Transmitted data #{0} size {1} bytes", blockNumber, data.Length)));
                    }
                    else
                    {
                        // Without Verbose, progress is reported only after at least 2 points of
                        // change, or for the final short block.
                        if ((m_lastWrite.Data.Length < m_blockSize) || ((progress - m_lastProgressNotification) >= ProgressIncrement))
                        {
                            m_lastProgressNotification = progress;
                            Progress(this, new ProgressEventArgs((int)m_fileStream.Position, (int)m_fileStream.Length, string.Empty));
                        }
                    }
                }
            }
            else
            {
                Abort(string.Format("Failed to Tx #{0}", blockNumber));
            }
        }

        private unsafe bool SendPacket(TftpPacket packet)
        {
            byte[] data = null;
            using (var ms = new MemoryStream())
            {
                var writer = new ByteStreamWriter(ms, IsLittleEndian);
                packet.Serialize(writer);
                data = ms.ToArray();
            }

            int sent = 0;
            fixed (byte* dataptr = data)
            {
                sent = m_socket.Write(dataptr, 0, data.Length, m_client);
            }

            // Success means the socket reported at least one byte written.
            return sent > 0;
        }

        private void Abort(string errorMessage)
        {
            // Resets first, so IsSending is false when Complete handlers run.
            Reset();
            if (Complete != null)
            {
                Complete(this, new CompleteEventArgs(false, errorMessage));
            }
        }
    }
}
