using System.Collections.Generic;
using System.Globalization;

namespace DordaVio.Dbc
{
    /// <summary>
    /// DBC signal class
    /// </summary>
    public class Signal : DbcElement
    {
        /// <summary>
        /// The attribute value is stored as text and parsed as an integer, then cast to
        /// BitNumbering.
        /// </summary>
        private const string s_bitNumberingAttributeName = "BitNumbering";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dbcFile">DbcFile this signal belongs to</param>
        /// <param name="message">Message this signal belongs to</param>
        /// <param name="name">Name</param>
        public Signal(DbcFile dbcFile, Message message, string name)
            : base(dbcFile, ElementType.Signal, name)
        {
            // Only the back reference is stored; this does not add the signal to the message's
            // Signals dictionary.
            Message = message;
            ReceiverNodes = new List<string>();
            ValueDescriptions = new Dictionary<double, string>();
            // Quantity and Unit start as Unknown rather than the enums' first members.
            Quantity = Quantity.Unknown;
            Unit = Unit.Unknown;
        }

        /// <summary>
        /// Get signal full name from custom attributes
        /// </summary>
        public string FullName
        {
            get
            {
                string fullName;
                // An absent or empty full name attribute falls back to Name.
                AttributeValues.TryGetValue(CustomAttributes.SignalFullName, out fullName);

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
        /// Message
        /// </summary>
        public Message Message { get; private set; }

        /// <summary>
        /// Type of multiplexing for this signal
        /// </summary>
        public MuxType MuxType { get; set; }

        /// <summary>
        /// Multiplexer index
        /// </summary>
        public int MuxIndex { get; set; }

        /// <summary>
        /// Start bit
        /// </summary>
        public uint StartBit { get; set; }

        /// <summary>
        /// Get start bit of this signal in OSEK bit numbering
        /// </summary>
        public int StartBitFollowingEndianness
        {
            get
            {
                int bit = 0;
                // Little-endian returns StartBit as is. Big-endian treats StartBit as the end bit
                // and derives the other end: OSEK, StartBit 7, length 8 maps 7 to 63, gives 63 + 1
                // - 8 = 56, and maps back to 0. Any other ByteOrder value returns 0.
                switch (ByteOrder)
                {
                    case ByteOrder.LittleEndian:
                        bit = (int)StartBit;
                        break;

                    case ByteOrder.BigEndian:
                        // Throws ArgumentOutOfRangeException when LengthBits is 0 or above 64.
                        bit = (int)BitCalculator.StartBitFromEndBit(StartBit, LengthBits, ByteOrder,
                            BitNumbering);
                        break;
                }

                return bit;
            }
        }

        /// <summary>
        /// Bit numbering
        /// </summary>
        public BitNumbering BitNumbering
        {
            get
            {
                BitNumbering bitNumbering = BitNumbering.OSEK;
                // A missing attribute or a value that does not parse as an integer gives OSEK. The
                // cast is unchecked, so a number outside the enum reaches BitCalculator, which
                // throws UnexpectedEnumValueException for big-endian signals.
                if (AttributeValues.ContainsKey(s_bitNumberingAttributeName))
                {
                    int bitNumbering32 = 0;
                    if (int.TryParse(AttributeValues[s_bitNumberingAttributeName], out bitNumbering32))
                    {
                        bitNumbering = (BitNumbering)bitNumbering32;
                    }
                }

                return bitNumbering;
            }
        }

        /// <summary>
        /// Length in bits
        /// </summary>
        public uint LengthBits { get; set; }

        /// <summary>
        /// Byte order
        /// </summary>
        public ByteOrder ByteOrder { get; set; }

        /// <summary>
        /// Value type
        /// </summary>
        public ValueType ValueType { get; set; }

        /// <summary>
        /// Extended value type
        /// </summary>
        public ExtendedValueType ExtendedValueType { get; set; }

        /// <summary>
        /// Gain
        /// </summary>
        public double Gain { get; set; }

        /// <summary>
        /// Offset
        /// </summary>
        public double Offset { get; set; }

        /// <summary>
        /// Minimum value
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// Maximum value
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// Start value
        /// </summary>
        public double? StartValue
        {
            get { return GetAttributeValue<double>(GenerationAttributes.SignalStartValue); }
            set
            {
                // Writes only when the value changes, so reading and setting the same value leaves
                // the attributes untouched.
                if (GetAttributeValue<double>(GenerationAttributes.SignalStartValue) != value)
                {
                    // Invariant culture keeps the decimal separator independent of the machine's
                    // locale; null is stored as an empty string.
                    string stringValue = value.HasValue ?
                        value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
                    SetAttributeValue(GenerationAttributes.SignalStartValue, stringValue);
                }
            }
        }

        /// <summary>
        /// Time (in milliseconds) before this signal is considered to have timed out
        /// </summary>
        public int? TimeoutMilliseconds
        {
            get { return GetAttributeValue<int>(GenerationAttributes.SignalTimeoutTime); }
        }

        /// <summary>
        /// Cycle time
        /// </summary>
        public int? CycleTime
        {
            get { return GetAttributeValue<int>(GenerationAttributes.SignalCycleTime); }
        }

        /// <summary>
        /// Unit string
        /// </summary>
        public string UnitString { get; set; }

        /// <summary>
        /// Quantity
        /// </summary>
        public Quantity Quantity { get; set; }

        /// <summary>
        /// Unit
        /// </summary>
        public Unit Unit { get; set; }

        /// <summary>
        /// Nodes that receive this signal
        /// </summary>
        public List<string> ReceiverNodes { get; private set; }

        /// <summary>
        /// Value descriptions
        /// </summary>
        public Dictionary<double, string> ValueDescriptions { get; private set; }

        /// <summary>
        /// Get a rate value derived from the signal cycle time or the message rate
        /// </summary>
        public int DerivedRate
        {
            get
            {
                int rate;
                // A cycle-time attribute of 0 still counts as set here.
                if (CycleTime.HasValue)
                {
                    rate = CycleTime.Value;
                }
                else
                {
                    rate = Message.DerivedRate;
                    // Multiplexed signals share the message rate across mux slots: 40 with indexes
                    // 0 to 3 gives 40 / 4 = 10.
                    if (rate != 0 && MuxType == MuxType.Multiplexed)
                    {
                        rate = rate / (Message.MaxMuxIndex + 1);
                    }
                }

                return rate;
            }
        }
    }
}
