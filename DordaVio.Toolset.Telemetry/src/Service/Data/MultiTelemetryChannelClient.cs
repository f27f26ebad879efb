using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Telemetry.Service.Data
{
    /// <summary>
    /// Joins one watch client to every telemetry channel of its name (one per radio table that
    /// sends it), passing on only values newer than the last one passed on.
    /// </summary>
    internal sealed class MultiTelemetryChannelClient
    {
        private readonly object m_lock = new object();
        private DateTime m_lastTime = DateTime.MinValue;

        public MultiTelemetryChannelClient(IWatchClient client)
        {
            Client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// Gets the client the values are passed to.
        /// </summary>
        public IWatchClient Client { get; }

        public string ChannelName => Client.ChannelName;

        /// <summary>
        /// Gets the channels the client is joined to.
        /// </summary>
        public ICollection<TelemetryChannel> Channels { get; } = new HashSet<TelemetryChannel>();

        public void UpdateValue(DateTime time, double value)
        {
            lock (m_lock)
            {
                if (time < m_lastTime)
                    return;

                m_lastTime = time;
            }

            if (Client is ITimestampedWatchClient timestampedClient)
                timestampedClient.UpdateValue(time, value);
            else
                Client.UpdateValue(value);
        }
    }
}
