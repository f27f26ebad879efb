using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Dbc
{
    /// <summary>
    /// DBC message class
    /// </summary>
    public class Message : DbcElement
    {
        /// <summary>
        /// Constructors
        /// </summary>
        /// <param name="dbcFile">DbcFile this message belongs to</param>
        /// <param name="name">Name</param>
        public Message(DbcFile dbcFile, string name)
            : base(dbcFile, ElementType.Message, name)
        {
            Signals = new Dictionary<string, Signal>();
            SignalGroups = new Dictionary<string, SignalGroup>();
            // Starts as the placeholder node name, never null, until a transmitter is assigned.
            TransmitterNodeName = Node.NullNodeName;
        }

        /// <summary>
        /// Get node full name from custom attributes
        /// </summary>
        public string FullName
        {
            get
            {
                string fullName;
                // TryGetValue leaves fullName null when the attribute is absent; both that and an
                // empty value fall back to Name.
                AttributeValues.TryGetValue(CustomAttributes.MessageFullName, out fullName);

                if (!string.IsNullOrEmpty(fullName))
                {
                    return fullName;
                }
                else
                {
                    return Name;
                }
            }
        }

        /// <summary>
        /// CAN ID
        /// </summary>
        public uint CanId { get; set; }

        /// <summary>
        /// Is this an extended frame?
        /// </summary>
        public bool IsExtended { get; set; }

        /// <summary>
        /// Length of data in bytes
        /// </summary>
        public uint LengthBytes { get; set; }

        /// <summary>
        /// Name of node that transmits this message
        /// </summary>
        public string TransmitterNodeName { get; set; }

        /// <summary>
        /// Cycle time
        /// </summary>
        public int? CycleTime
        {
            get { return GetAttributeValue<int>(GenerationAttributes.MessageCycleTime); }
        }

        /// <summary>
        /// Signals in this message, keyed by signal name
        /// </summary>
        public Dictionary<string, Signal> Signals { get; private set; }

        /// <summary>
        /// Signal groups in this message
        /// </summary>
        public Dictionary<string, SignalGroup> SignalGroups { get; private set; }

        /// <summary>
        /// Get a rate value in Hz derived from the message or signals
        /// </summary>
        public int DerivedRate
        {
            get
            {
                // The rate is computed once and cached; later changes to signals or cycle-time
                // attributes do not update it.
                if (!m_rate.HasValue)
                {
                    int cycleTime = 0;
                    // A message cycle time takes precedence over signal cycle times; zero counts
                    // as not set.
                    if (!(CycleTime == null || CycleTime == 0))
                    {
                        cycleTime = CycleTime.Value;
                    }
                    else
                    {
                        List<Signal> signalsWithCycleTime =
                            (from signal in Signals.Values
                             where signal.CycleTime != null && signal.CycleTime != 0
                             select signal)
                            .ToList();
                        if (signalsWithCycleTime.Any())
                        {
                            // DefaultIfEmpty yields 0 when every timed signal is multiplexed,
                            // meaning no normal cycle time.
                            cycleTime =
                                (from s in signalsWithCycleTime where s.MuxType != MuxType.Multiplexed select s.CycleTime.Value)
                                .DefaultIfEmpty().Min();
                            int muxTime =
                                (from s in signalsWithCycleTime where s.MuxType == MuxType.Multiplexed select s.CycleTime.Value)
                                .DefaultIfEmpty().Min();
                            if (muxTime != 0)
                            {
                                // A multiplexed cycle time is split across the mux slots: 100 ms
                                // with indexes 0 to 3 gives 100 / 4 = 25 ms. Integer division can
                                // reach 0, which is then ignored.
                                muxTime = muxTime / (MaxMuxIndex + 1);
                                if (muxTime != 0)
                                {
                                    // The shorter cycle time wins, giving the higher rate.
                                    if (cycleTime == 0 || muxTime < cycleTime)
                                    {
                                        cycleTime = muxTime;
                                    }
                                }
                            }
                        }
                    }

                    if (cycleTime != 0)
                    {
                        // Cycle times are milliseconds: 25 ms gives 1000 / 25 = 40 Hz. Integer
                        // division, so cycle times above 1000 ms give 0.
                        m_rate = 1000 / cycleTime;
                    }
                    else
                    {
                        // With no usable cycle time on the message or any signal, the rate
                        // defaults to 1 Hz.
                        m_rate = 1;
                    }
                }
                return m_rate.Value;
            }
        }

        /// <summary>
        /// Max multiplexer index
        /// </summary>
        public int MaxMuxIndex
        {
            get
            {
                var multiplexedSignals = Signals.Values.Where(s => s.MuxType == MuxType.Multiplexed);
                if (!multiplexedSignals.Any())
                {
                    // -1 when nothing is multiplexed, so MaxMuxIndex + 1 gives zero slots.
                    return -1;
                }
                return multiplexedSignals.Max(s => s.MuxIndex);
            }
        }

        private int? m_rate;
    }
}
