using System;

namespace DordaVio.Toolset.Telemetry.Service.Messages
{
    /// <summary>
    /// Ping message to maintain the heartbeat of the telemetry connection.
    /// </summary>
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class PingMessage : TelemetryMessage
    {
        private readonly DateTime m_lastReset = DateTime.Now;

        /// <summary>
        /// The maximum possible time since reset, given that it is sent in milliseconds as an unsigned
        /// long.
        /// </summary>
        private static readonly TimeSpan s_maxPossibleTimeSinceReset = TimeSpan.FromMilliseconds(uint.MaxValue);

        /// <summary>
        /// The interval at which to send pings.
        /// </summary>
        private static readonly TimeSpan s_pingInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The window for resetting the ping time. If the ping time exceeds this window, the connection
        /// has been reset.
        /// </summary>
        private static readonly TimeSpan s_pingResetWindow = TimeSpan.FromSeconds(s_pingInterval.Seconds * 3);

        /// <summary>
        /// Number of seconds without ping, after which we should terminate the connection.
        /// </summary>
        private static readonly TimeSpan s_pingTimeout = TimeSpan.FromSeconds(s_pingInterval.Seconds * 3);

        /// <summary>
        /// Create a new ping message - either to send or receive.
        /// </summary>
        internal PingMessage()
            : base(TelemetryMessageType.Ping)
        {
            LastSendTime = DateTime.MinValue;
        }

        /// <summary>
        /// Gets the time since the connection was reset - either starting, or forcibly due to timeout.
        /// </summary>
        public TimeSpan TimeSinceReset { get; private set; }

        /// <summary>
        /// Gets the last time the ping was sent.
        /// </summary>
        public DateTime LastSendTime { get; private set; }

        /// <summary>
        /// Gets the maximum possible time since reset.
        /// </summary>
        /// <remarks>
        /// 2^32 milliseconds, which is about 49 days.
        /// </remarks>
        public static TimeSpan MaximumPossibleTimeSinceReset
        {
            get
            {
                return s_maxPossibleTimeSinceReset;
            }
        }

        /// <summary>
        /// Gets the interval to send pings at.
        /// </summary>
        public static TimeSpan PingInterval
        {
            get { return s_pingInterval; }
        }

        /// <summary>
        /// Gets the time span of a "reset window", which is essentially the maximum time span between
        /// pings.
        /// </summary>
        public static TimeSpan PingResetWindow
        {
            get { return s_pingResetWindow; }
        }

        /// <summary>
        /// Gets the timeout that indicates the connection has been lost.
        /// </summary>
        public static TimeSpan PingTimeout
        {
            get { return s_pingTimeout; }
        }

        /// <summary>
        /// Encode the payload of this message.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void EncodePayload(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            LastSendTime = DateTime.Now;
            TimeSinceReset = this.LastSendTime - m_lastReset;
            uint timeSinceReset = (uint)TimeSinceReset.TotalMilliseconds;
            
            writer.Write<uint>(timeSinceReset);
        }

        /// <summary>
        /// Decode the payload, populating the appropriate fields.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="length">The length of the payload.</param>
        /// <returns><value>True</value> if all the data could be decoded successfully.</returns>
        protected override bool DecodePayload(ByteReader reader, int length)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (length != 4)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            uint timeSinceReset = reader.Read<uint>();
            this.TimeSinceReset = TimeSpan.FromMilliseconds(timeSinceReset);

            return true;
        }
    }
}
