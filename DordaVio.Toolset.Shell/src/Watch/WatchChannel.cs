namespace DordaVio.Toolset.Shell.Watch
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Controls;
    using DordaVio.Toolset.PropertyDatabases;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// A channel watched live: the watch service reports its values (with the time of each); the collection that
    /// holds it gives it the channel's quantity and units, and the list it is shown in its display mode and
    /// orientation.
    /// </summary>
    public class WatchChannel : NotifyPropertyChangedBase, ITimestampedWatchClient
    {
        private double m_channelValue;
        private DateTime m_lastUpdateTime;
        private WatchChannelDisplayMode m_displayMode;
        private Orientation m_orientation;
        private Orientation m_bitFieldOrientation;
        private IEnumerable<BitField> m_bitFields = Enumerable.Empty<BitField>();

        /// <summary>
        /// Raised when a value arrives.
        /// </summary>
        public event EventHandler LastUpdateTimeChanged;

        /// <summary>
        /// Raised when a value arrives, after <see cref="ChannelValue"/> has taken it.
        /// </summary>
        public event EventHandler ChannelValueChanged;

        /// <summary>
        /// Raised when the quantity, units or display settings change.
        /// </summary>
        public event EventHandler DisplayPropertiesChanged;

        public string ChannelName { get; set; }

        public double ChannelValue
        {
            get { return m_channelValue; }
        }

        public DateTime LastUpdateTime
        {
            get { return m_lastUpdateTime; }
        }

        /// <summary>
        /// Gets the quantity of the channel; null until the channel is known to the watch service.
        /// </summary>
        public Quantity? Quantity { get; private set; }

        public string UserUnit { get; private set; }

        public string UnitAbbreviation { get; private set; }

        /// <summary>
        /// Gets the channel database that holds the display settings of the channel.
        /// </summary>
        public ChannelDatabase ChannelDatabase { get; private set; }

        public WatchChannelDisplayMode DisplayMode
        {
            get { return m_displayMode; }
            set { SetDisplayProperty(ref m_displayMode, value, nameof(DisplayMode)); }
        }

        public Orientation Orientation
        {
            get { return m_orientation; }
            set { SetDisplayProperty(ref m_orientation, value, nameof(Orientation)); }
        }

        public Orientation BitFieldOrientation
        {
            get { return m_bitFieldOrientation; }
            set { SetDisplayProperty(ref m_bitFieldOrientation, value, nameof(BitFieldOrientation)); }
        }

        public IEnumerable<BitField> BitFields
        {
            get { return m_bitFields; }
            set
            {
                m_bitFields = value ?? Enumerable.Empty<BitField>();
                OnPropertyChanged(nameof(BitFields));
            }
        }

        public void UpdateValue(double value)
        {
            UpdateValue(DateTime.Now, value);
        }

        public void UpdateValue(DateTime time, double value)
        {
            m_channelValue = value;
            m_lastUpdateTime = time;
            OnPropertyChanged(nameof(ChannelValue));
            ChannelValueChanged?.Invoke(this, EventArgs.Empty);
            LastUpdateTimeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Takes the quantity and units of the channel from what the watch service reports of it (none when it
        /// reports nothing), and the database of its display settings.
        /// </summary>
        internal void SetChannelInformation(IChannelInformation information, ChannelDatabase channelDatabase)
        {
            ChannelDatabase = channelDatabase;
            Quantity = information?.Quantity;
            UserUnit = information?.UserUnit;
            UnitAbbreviation = information == null
                ? null
                : information.Quantity == DordaVio.Quantity.None ? information.UserUnit : UnitsDatabase.Instance.UnitAbbr(information.Quantity);
            OnPropertyChanged(nameof(Quantity));
            OnPropertyChanged(nameof(UnitAbbreviation));
            DisplayPropertiesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SetDisplayProperty<T>(ref T field, T value, string propertyName)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                DisplayPropertiesChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
