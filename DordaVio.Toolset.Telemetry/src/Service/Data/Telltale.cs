using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace DordaVio.Toolset.Telemetry.Service.Data
{
    /// <summary>
    /// Primitive channel of telltale data from the telemetry server.
    /// </summary>
    [DebuggerDisplay("{ChannelName}")]
#if SHIPPINGCODE
    internal
#else
    public
#endif
 sealed class Telltale : IWatchClient
    {
        private readonly object m_clientsLock = new object();
        private readonly object m_valuesByLapNumberLock = new object();

        private List<ITelltaleClient> m_clients = new List<ITelltaleClient>();
        private Dictionary<int, double> m_valuesByLapNumber = new Dictionary<int, double>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Telltale"/> class..
        /// </summary>
        /// <param name="info">The information about the telltale channel.</param>
        internal Telltale(TelltaleInformation info)
        {
            this.Information = info;
        }

        /// <summary>
        /// Gets the telemetry channel information.
        /// </summary>
        public TelltaleInformation Information { get; private set; }

        /// <summary>
        /// Gets the value of the telltale since the last tick.
        /// </summary>
        internal double? ValueSinceLastTick { get; private set; }

        /// <summary>
        /// Adds the client.
        /// </summary>
        /// <param name="client">The client.</param>
        public void AddClient(ITelltaleClient client)
        {
            bool clientAdded = false;
            lock (m_clientsLock)
            {
                if (!m_clients.Contains(client))
                {
                    clientAdded = true;
                    m_clients.Add(client);
                }
            }

            if (clientAdded)
            {
                client.ValuesUpdated(GetValuesSnapshot());
            }
        }

        /// <summary>
        /// Removes the client.
        /// </summary>
        /// <param name="client">The client.</param>
        public void RemoveClient(ITelltaleClient client)
        {
            lock (m_clientsLock)
            {
                m_clients.Remove(client);
            }
        }

        /// <summary>
        /// Resets the telltale.
        /// </summary>
        internal void Reset()
        {
            lock (m_valuesByLapNumberLock)
            {
                m_valuesByLapNumber.Clear();
            }
            ValueSinceLastTick = null;

            NotifyClients();
        }

        /// <summary>
        /// Updates the specified lap number this tick.
        /// </summary>
        /// <param name="lapNumberThisTick">The lap number this tick.</param>
        internal void Update(double? lapNumberThisTick)
        {
            bool valueHasChanged = false;


            if (ValueSinceLastTick != null && lapNumberThisTick != null)
            {
                int lapNumberInt = (int)lapNumberThisTick.Value;
                double lastValue;
                if (!m_valuesByLapNumber.TryGetValue(lapNumberInt, out lastValue) ||
                    lastValue != ValueSinceLastTick.Value)
                {
                    valueHasChanged = true;

                    lock (m_valuesByLapNumberLock)
                    {
                        this.m_valuesByLapNumber[(int)lapNumberThisTick.Value] = ValueSinceLastTick.Value;
                    }
                }
            }

            this.ValueSinceLastTick = null;

            if (valueHasChanged)
            {
                NotifyClients();
            }
        }

        /// <summary>
        /// Notifies the clients.
        /// </summary>
        private void NotifyClients()
        {
            IDictionary<int, double> snapshot = GetValuesSnapshot();

            lock (m_clientsLock)
            {
                foreach (var client in m_clients)
                {
                    client.ValuesUpdated(snapshot);
                }
            }
        }

        /// <summary>
        /// Gets the values snapshot.
        /// </summary>
        private IDictionary<int, double> GetValuesSnapshot()
        {
            IDictionary<int, double> valuesToCopy;
            lock (m_valuesByLapNumberLock)
            {
                valuesToCopy = new Dictionary<int, double>(m_valuesByLapNumber);
            }

            return new ReadOnlyDictionary<int, double>(valuesToCopy);
        }
        #region IWatchClient Members

        /// <summary>
        /// Gets the channel name.
        /// </summary>
        public string ChannelName
        {
            get
            {
                return Information.ChannelName;
            }
        }

        /// <summary>
        /// Updates the value.
        /// </summary>
        /// <param name="value">The value.</param>
        public void UpdateValue(double value)
        {
            if (!double.IsNaN(value))
            {
                ValueSinceLastTick = value;
            }
        }
        #endregion
    }
}
