using System;
using System.ComponentModel;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Streams.Units
{
    /// <summary>
    /// What a unit text that no quantity knows (as a DBC file gives it) stands for: a quantity and unit, and the gain and
    /// offset that bring the signal's values into that unit. Signals of one unit text share one mapping.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class UnitMapping : NotifyPropertyChangedBase, IEquatable<UnitMapping>
    {
        private static readonly PropertyChangedEventArgs s_quantityChangedArgs = new PropertyChangedEventArgs(nameof(Quantity));
        private static readonly PropertyChangedEventArgs s_unitChangedArgs = new PropertyChangedEventArgs(nameof(Unit));
        private static readonly PropertyChangedEventArgs s_gainChangedArgs = new PropertyChangedEventArgs(nameof(Gain));
        private static readonly PropertyChangedEventArgs s_offsetChangedArgs = new PropertyChangedEventArgs(nameof(Offset));

        private readonly Quantity m_initialQuantity;
        private readonly Unit m_initialUnit;
        private readonly double m_initialGain;
        private readonly double m_initialOffset;
        private Quantity m_quantity;
        private Unit m_unit;
        private double m_gain;
        private double m_offset;

        /// <summary>
        /// Initializes a mapping of the unit text; <see cref="Reset"/> returns to the values given here.
        /// </summary>
        public UnitMapping(string unitString, Quantity quantity, Unit unit, double gain, double offset)
        {
            UnitString = unitString;
            m_quantity = m_initialQuantity = quantity;
            m_unit = m_initialUnit = unit;
            m_gain = m_initialGain = gain;
            m_offset = m_initialOffset = offset;
        }

        /// <summary>
        /// Gets the unit text the mapping is for.
        /// </summary>
        public string UnitString { get; private set; }

        public Quantity Quantity
        {
            get { return m_quantity; }
            set { Set(s_quantityChangedArgs, ref m_quantity, value); }
        }

        public Unit Unit
        {
            get { return m_unit; }
            set { Set(s_unitChangedArgs, ref m_unit, value); }
        }

        /// <summary>
        /// Gets or sets the factor a value is multiplied by to be in <see cref="Unit"/>.
        /// </summary>
        public double Gain
        {
            get { return m_gain; }
            set { Set(s_gainChangedArgs, ref m_gain, value); }
        }

        /// <summary>
        /// Gets or sets what is added to a value, after the gain, to be in <see cref="Unit"/>.
        /// </summary>
        public double Offset
        {
            get { return m_offset; }
            set { Set(s_offsetChangedArgs, ref m_offset, value); }
        }

        /// <summary>
        /// Takes the quantity, unit, gain and offset of another mapping.
        /// </summary>
        public void CopyFrom(UnitMapping source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            Quantity = source.Quantity;
            Unit = source.Unit;
            Gain = source.Gain;
            Offset = source.Offset;
        }

        /// <summary>
        /// Returns to the values the mapping was made with.
        /// </summary>
        public void Reset()
        {
            Quantity = m_initialQuantity;
            Unit = m_initialUnit;
            Gain = m_initialGain;
            Offset = m_initialOffset;
        }

        public bool Equals(UnitMapping other)
        {
            return other != null
                && UnitString == other.UnitString
                && Quantity == other.Quantity
                && Unit == other.Unit
                && Gain.Equals(other.Gain)
                && Offset.Equals(other.Offset);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UnitMapping);
        }

        public override int GetHashCode()
        {
            return (UnitString ?? string.Empty).GetHashCode();
        }
    }
}
