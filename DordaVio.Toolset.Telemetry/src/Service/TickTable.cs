using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Telemetry.Service.Data;

namespace DordaVio.Toolset.Telemetry.Service
{
    /// <summary>
    /// The order in which one second of a telemetry table's samples arrive: every channel's
    /// samples in time order, channels at the same time in table order. Stepping past the last
    /// sample of the second returns to the first and reports each rate as completed, lowest first.
    /// </summary>
    internal sealed class TickTable : IDisposable
    {
        private TelemetryChannel[] m_ticks;
        private readonly int[] m_rates;
        private readonly Action<int, bool> m_rateCompleted;
        private int m_index;

        public TickTable(IEnumerable<TelemetryChannel> channels, Action<int, bool> rateCompleted)
        {
            if (channels == null)
                throw new ArgumentNullException(nameof(channels));

            m_rateCompleted = rateCompleted ?? throw new ArgumentNullException(nameof(rateCompleted));

            var samples = new List<Tuple<long, long, int, TelemetryChannel>>();
            int channelIndex = 0;
            foreach (TelemetryChannel channel in channels)
            {
                long rate = TimeSpan.TicksPerSecond / channel.Interval;
                for (long sample = 0; sample < rate; sample++)
                    samples.Add(Tuple.Create(sample, rate, channelIndex, channel));

                channelIndex++;
            }

            // Sample k of a channel at rate r is at k / r seconds; compared across channels by
            // cross-multiplying.
            samples.Sort((x, y) =>
            {
                int result = (x.Item1 * y.Item2).CompareTo(y.Item1 * x.Item2);
                return result != 0 ? result : x.Item3.CompareTo(y.Item3);
            });

            m_ticks = samples.Select(s => s.Item4).ToArray();
            m_rates = samples.Select(s => (int)s.Item2).Distinct().OrderBy(rate => rate).ToArray();
        }

        /// <summary>
        /// Gets the channel whose sample is next.
        /// </summary>
        public TelemetryChannel Current => m_ticks[m_index];

        /// <summary>
        /// Returns to the first sample of the second.
        /// </summary>
        public void Reset()
        {
            m_index = 0;
        }

        /// <summary>
        /// Steps to the next sample; returns false when the second is complete and the table is
        /// back at its first sample.
        /// </summary>
        public bool MoveNext()
        {
            m_index++;

            if (m_index < m_ticks.Length)
                return true;

            m_index = 0;

            int highestRate = m_rates[m_rates.Length - 1];
            foreach (int rate in m_rates)
                m_rateCompleted(rate, rate == highestRate);

            return false;
        }

        public void Dispose()
        {
            m_ticks = new TelemetryChannel[0];
        }
    }
}
