using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DordaVio;
using DordaVio.Toolset.PropertyDatabases;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    /// <summary>
    /// The time graph view model.
    /// </summary>
    public class GraphViewModel : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// The watch channel.
        /// </summary>
        private readonly WatchChannel m_watchChannel;

        /// <summary>
        /// Value label.
        /// </summary>
        private string m_valueLabel;

        /// <summary>
        /// Units.
        /// </summary>
        private string m_Units;

        /// <summary>
        /// Number of decimal places to display.
        /// </summary>
        private int m_decimalPlaces;

        /// <summary>
        /// The selected color.
        /// </summary>
        private Color m_selectedColor;

        /// <summary>
        /// The cached point collection for this channel.
        /// </summary>
        private PointCollection m_cachedDataPoints = new PointCollection();

        /// <summary>
        /// The data point collection for this channel.
        /// </summary>
        private PointCollection m_dataPoints = new PointCollection();

        /// <summary>
        /// The time of the first update, in ticks.
        /// </summary>
        private long m_firstUpdateTime;

        /// <summary>
        /// Has the first update been received?
        /// </summary>
        private bool m_receivedFirstUpdate;

        /// <summary>
        /// The view has been loaded.
        /// </summary>
        private bool m_viewLoaded;

        /// <summary>
        /// The default time span that shows on the graphs.
        /// </summary>
        private TimeSpan m_dataTimeSpan = TimeSpan.FromSeconds(120);

        /// <summary>
        /// The frequency data is being updated at.
        /// </summary>
        private int m_frequency;

        /// <summary>
        /// The maximum number of data points shown for the time span.
        /// </summary>
        private int m_maxScreenPoints;

        /// <summary>
        /// The chart should use autoscale
        /// </summary>
        private bool m_autoScale;

        /// <summary>
        /// The display settings should be overridden, rather than set from the channel database.
        /// </summary>
        private bool m_overrideDisplaySettings;

        /// <summary>
        /// The chart lower bound
        /// </summary>
        private double m_min;

        /// <summary>
        /// The chart upper bound
        /// </summary>
        private double m_max;

        /// <summary>
        /// The lower bound of the chart, as set in the settings tab.
        /// </summary>
        private double m_settingsMin;

        /// <summary>
        /// The upper bound of the chart, as set in the settings tab.
        /// </summary>
        private double m_settingsMax;

        /// <summary>
        /// The number of cached data points collected before they are published.
        /// </summary>
        private const int s_cachedPointsCount = 2;

        /// <summary>
        /// The channel database autoscale value for this channel
        /// </summary>
        private bool m_channelDatabaseAutoScale;

        /// <summary>
        /// The channel database minimum value
        /// </summary>
        private double m_channelDatabaseMin;

        /// <summary>
        /// The channel database maximum value
        /// </summary>
        private double m_channelDatabaseMax;

        /// <summary>
        /// The channel database color.
        /// </summary>
        private Color m_channelDatabaseColor;

        /// <summary>
        /// The height of the y-axis.
        /// </summary>
        private double m_yAxisHeight;

        /// <summary>
        /// All of the predefined colors that the user can pick from for each chart tha is plotted.
        /// </summary>
        private static readonly Collection<Color> s_allowedColors = new Collection<Color> { Colors.SandyBrown, Colors.Olive, Colors.LightSeaGreen, Colors.Peru, 
                                                                                   Colors.YellowGreen, Colors.DarkSeaGreen, Colors.MediumAquamarine, Colors.RoyalBlue,
                                                                                   Colors.Fuchsia, Colors.Gold, Colors.Lime, Colors.Aqua, 
                                                                                   Colors.Aquamarine, Colors.PaleVioletRed, Colors.Pink, Colors.Moccasin, 
                                                                                   Colors.LightSkyBlue, Colors.Plum, Colors.Sienna, Colors.Gray, Colors.CornflowerBlue };

        #region Events

        /// <summary>
        /// Event fired when a bound property changes and requires refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Change Event Callers
        /// <summary>
        /// The argument instances are shared to avoid an allocation per notification. Each name
        /// must match its property name exactly, or bindings will not refresh.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_latestDataPointsPropertyChangedEventArgs = new PropertyChangedEventArgs("LatestDataPoints");
        private static readonly PropertyChangedEventArgs s_valueLabelPropertyChangedEventArgs = new PropertyChangedEventArgs("ValueLabel");
        private static readonly PropertyChangedEventArgs s_unitsPropertyChangedEventArgs = new PropertyChangedEventArgs("Units");
        private static readonly PropertyChangedEventArgs s_brushPropertyChangedEventArgs = new PropertyChangedEventArgs("Brush");
        private static readonly PropertyChangedEventArgs s_maxScreenPointsPropertyChangedEventArgs = new PropertyChangedEventArgs("MaxScreenPoints");
        private static readonly PropertyChangedEventArgs s_displayDecimalPlacesPropertyChangedEventArgs = new PropertyChangedEventArgs("DisplayDecimalPlaces");
        private static readonly PropertyChangedEventArgs s_autoScalePropertyChangedEventArgs = new PropertyChangedEventArgs("AutoScale");
        private static readonly PropertyChangedEventArgs s_minPropertyChangedEventArgs = new PropertyChangedEventArgs("Min");
        private static readonly PropertyChangedEventArgs s_maxPropertyChangedEventArgs = new PropertyChangedEventArgs("Max");
        private static readonly PropertyChangedEventArgs s_settingsMinPropertyChangedEventArgs = new PropertyChangedEventArgs("SettingsMin");
        private static readonly PropertyChangedEventArgs s_settingsMaxPropertyChangedEventArgs = new PropertyChangedEventArgs("SettingsMax");
        private static readonly PropertyChangedEventArgs s_yAxisHeightPropertyChangedEventArgs = new PropertyChangedEventArgs("YAxisHeight");
        private static readonly PropertyChangedEventArgs s_selectedColorPropertyChangedEventArgs = new PropertyChangedEventArgs("SelectedColor");
        private static readonly PropertyChangedEventArgs s_overrideDisplaySettingsPropertyChangedEventArgs = new PropertyChangedEventArgs("OverrideDisplaySettings");
        private static readonly PropertyChangedEventArgs s_canEditDisplayLimitsPropertyChangedEventArgs = new PropertyChangedEventArgs("CanEditDisplayLimits");
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphViewModel"/> class.
        /// </summary>
        /// <param name="watchChannel">
        /// The watch channel.
        /// </param>
        /// <param name="frequency">
        /// The frequency.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Parameter is null.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Parameter is out of range
        /// </exception>
        public GraphViewModel(WatchChannel watchChannel, int frequency)
        {
            if (watchChannel == null)
            {
                throw new ArgumentNullException("watchChannel");
            }

            // A frequency of zero or less would give a point budget of zero or less, so it is
            // rejected here.
            if (frequency <= 0)
            {
                throw new ArgumentOutOfRangeException("frequency", "frequency must be greater than zero");
            }

            m_frequency = frequency;
            m_watchChannel = watchChannel;
            // These subscriptions make the channel hold a reference to this view model until
            // Dispose removes them.
            m_watchChannel.LastUpdateTimeChanged += m_LastUpdateTimeChanged;
            m_watchChannel.DisplayPropertiesChanged += m_DisplayPropertiesChanged;
            this.TimeLabel = WatchResources.ChartRecorderTimeAxisLabel;
            // The point budget is seconds times frequency, for example 120 s at 50 Hz gives 6000
            // points. The cast truncates any fraction.
            this.m_maxScreenPoints = (int)(m_dataTimeSpan.TotalSeconds * m_frequency);
            this.m_autoScale = true;
            this.m_overrideDisplaySettings = false;
        }
        #endregion

        #region Dispose Pattern
        /// <summary>
        /// Called when it is time to Dispose
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The dispose watch channel.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        private void Dispose(bool disposing)
        {
            // The handlers are removed only on the disposing path, which is the one Dispose()
            // uses.
            if (disposing)
            {
                m_watchChannel.LastUpdateTimeChanged -= m_LastUpdateTimeChanged;
                m_watchChannel.DisplayPropertiesChanged -= m_DisplayPropertiesChanged;
            }
        }
        #endregion

        #region Bound Properties
        /// <summary>
        /// Gets the latest data points.
        /// </summary>
        public PointCollection LatestDataPoints
        {
            get
            {
                return m_dataPoints;
            }

            private set
            {
                // This is a reference comparison, so only a different collection instance raises
                // the change.
                if (m_dataPoints != value)
                {
                    m_dataPoints = value;
                    this.OnPropertyChanged(s_latestDataPointsPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets the channel name.
        /// </summary>
        public string ChannelName
        {
            get
            {
                return m_watchChannel.ChannelName;
            }
        }

        /// <summary>
        /// Gets the value for the Brush
        /// </summary>
        public SolidColorBrush Brush
        {
            get
            {
                // Every read returns a new brush built from the current colour. Nothing is cached
                // that could go stale.
                return new SolidColorBrush(m_selectedColor);
            }
        }

        /// <summary>
        /// Gets or sets the selected color.
        /// </summary>
        public Color SelectedColor
        {
            get
            {
                return m_selectedColor;
            }

            set
            {
                if (m_selectedColor != value)
                {
                    m_selectedColor = value;
                    OnPropertyChanged(s_selectedColorPropertyChangedEventArgs);
                    // Brush has no setter, so its change is announced together with the colour it
                    // is built from.
                    this.OnPropertyChanged(s_brushPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets the predefined colors
        /// </summary>
        public static IEnumerable<Color> AllowedColors
        {
            get
            {
                return s_allowedColors;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether OverrideDisplaySettings
        /// </summary>
        public bool OverrideDisplaySettings
        {
            get
            {
                return m_overrideDisplaySettings;
            }

            set
            {
                if (m_overrideDisplaySettings != value)
                {
                    m_overrideDisplaySettings = value;
                    // Turning the override off reapplies the cached database values at once.
                    // Turning it on keeps the current values so the user can edit from them.
                    if (!m_overrideDisplaySettings)
                    {
                        SetDisplaySettingsToChannelDatabaseDisplaySettings();
                    }

                    this.OnPropertyChanged(s_overrideDisplaySettingsPropertyChangedEventArgs);
                    // CanEditDisplayLimits has no setter and depends on OverrideDisplaySettings
                    // and AutoScale, so both setters announce it.
                    this.OnPropertyChanged(s_canEditDisplayLimitsPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether AutoScale
        /// </summary>
        public bool AutoScale
        {
            get
            {
                return m_autoScale;
            }

            set
            {
                if (m_autoScale != value)
                {
                    m_autoScale = value;
                    this.OnPropertyChanged(s_autoScalePropertyChangedEventArgs);
                    // AutoScale is one of the two inputs of CanEditDisplayLimits, so its change is
                    // announced here as well.
                    this.OnPropertyChanged(s_canEditDisplayLimitsPropertyChangedEventArgs);
                    if (!m_autoScale)
                    {
                        // need to reset max and min values immediately
                        Max = this.SettingsMax;
                        Min = this.SettingsMin;
                    }
                }
            }
        }

        /// <summary>
        /// Get a value indicating whether the max and min display limits can be edited on the 
        /// settings tab.
        /// </summary>
        public bool CanEditDisplayLimits
        {
            get
            {
                // Limits are editable only when the user overrides the database and autoscale is
                // off.
                return OverrideDisplaySettings && !AutoScale;
            }
        }

        /// <summary>
        /// Gets or sets the minimum value displayed on the graph.
        /// </summary>
        public double Min
        {
            get
            {
                return m_min;
            }

            set
            {
                m_min = value;
                this.OnPropertyChanged(s_minPropertyChangedEventArgs);
                // The height is derived from both limits on every set. For example, Min = -10 and
                // Max = 40 give 50. Min and Max have no equality check, so every assignment raises
                // both notifications.
                this.YAxisHeight = Max - Min;
            }
        }

        /// <summary>
        /// Gets or sets the maximum value displayed on the graph.
        /// </summary>
        public double Max
        {
            get
            {
                return m_max;
            }

            set
            {
                m_max = value;
                this.OnPropertyChanged(s_maxPropertyChangedEventArgs);
                this.YAxisHeight = Max - Min;
            }
        }

        /// <summary>
        /// Gets or sets the minimum value, as displayed in the settings tab.
        /// </summary>
        public double SettingsMin
        {
            get
            {
                return m_settingsMin;
            }

            set
            {
                m_settingsMin = value;
                this.OnPropertyChanged(s_settingsMinPropertyChangedEventArgs);
                // While autoscale is on, the settings limits are only stored. They reach Min only
                // when AutoScale is turned off, through the AutoScale setter.
                if (!AutoScale)
                {
                    this.Min = this.SettingsMin;
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum value, as displayed in the settings tab.
        /// </summary>
        public double SettingsMax
        {
            get
            {
                return m_settingsMax;
            }

            set
            {
                m_settingsMax = value;
                this.OnPropertyChanged(s_settingsMaxPropertyChangedEventArgs);
                // While autoscale is on, the settings limit is only stored. It reaches Max only
                // when AutoScale is turned off.
                if (!AutoScale)
                {
                    this.Max = this.SettingsMax;
                }
            }
        }

        /// <summary>
        /// Gets or sets the height of the y-axis.
        /// </summary>
        public double YAxisHeight
        {
            get
            {
                return m_yAxisHeight;
            }

            set
            {
                m_yAxisHeight = value;
                this.OnPropertyChanged(s_yAxisHeightPropertyChangedEventArgs);
            }
        }

        /// <summary>
        /// Gets the value label.
        /// </summary>
        public string ValueLabel
        {
            get
            {
                return m_valueLabel;
            }

            private set
            {
                if (m_valueLabel != value)
                {
                    m_valueLabel = value;
                    this.OnPropertyChanged(s_valueLabelPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets the units.
        /// </summary>
        public string Units
        {
            get
            {
                return m_Units;
            }

            private set
            {
                if (m_Units != value)
                {
                    m_Units = value;
                    this.OnPropertyChanged(s_unitsPropertyChangedEventArgs);
                    // A unit change restarts the plot, so values in the old and the new unit are
                    // never mixed under one time origin.
                    ResetData();
                }
            }
        }

        /// <summary>
        /// Gets the time label.
        /// </summary>
        public string TimeLabel { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the power graph view has been loaded.
        /// </summary>
        public bool GraphReady
        {
            get
            {
                return m_viewLoaded;
            }

            set
            {
                if (m_viewLoaded != value)
                {
                    m_viewLoaded = value;

                    // clear data if user is swapping between tabs
                    if (m_viewLoaded == false)
                    {
                        ResetData();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the time span used to display data points.
        /// </summary>
        public TimeSpan DataTimeSpan
        {
            get
            {
                return m_dataTimeSpan;
            }

            set
            {
                if (m_dataTimeSpan != value)
                {
                    m_dataTimeSpan = value;
                    // The budget is recomputed from the new span. For example, 30 s at 100 Hz
                    // gives 3000, and 0.5 s at 3 Hz truncates to 1.
                    this.MaxScreenPoints = (int)(m_dataTimeSpan.TotalSeconds * m_frequency);
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of data points for this time ranges.
        /// </summary>
        public int MaxScreenPoints
        {
            get
            {
                return m_maxScreenPoints;
            }

            set
            {
                if (m_maxScreenPoints != value)
                {
                    m_maxScreenPoints = value;
                    OnPropertyChanged(s_maxScreenPointsPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets DisplayDecimalPlaces
        /// </summary>
        public int DisplayDecimalPlaces
        {
            get
            {
                return m_decimalPlaces;
            }

            set
            {
                if (m_decimalPlaces != value)
                {
                    m_decimalPlaces = value;
                    this.OnPropertyChanged(s_displayDecimalPlacesPropertyChangedEventArgs);
                }
            }
        }
        #endregion

        #region Property Changed Event Handler
        /// <summary>
        /// Fire property changes notifications
        /// </summary>
        /// <param name="args">
        /// The arguments.
        /// </param>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            // The event is null when nobody is subscribed, so it is raised only when a handler
            // exists.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, args);
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Handle time property update event.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The parameters.
        /// </param>
        private void m_LastUpdateTimeChanged(object sender, EventArgs e)
        {
            // Updates that arrive while the view is not loaded are dropped and never cached.
            if (GraphReady)
            {
                double dvalue = m_watchChannel.ChannelValue;
                if (Double.IsNaN(dvalue))
                {
                    // Add a blank point to the point collection
                    m_cachedDataPoints.Add(new Point(double.NaN, double.NaN));
                }
                else
                {
                    double xvalue = 0;
                    long lTicks = m_watchChannel.LastUpdateTime.Ticks;

                    // Convert the TimeSpans to their Total Milliseconds for use in the X 
                    // axis.
                    if (m_receivedFirstUpdate)
                    {
                        // X is the time since the first update, in milliseconds. For example, a
                        // tick difference of 25,000,000 gives 2500 ms. The first point always
                        // lands at x = 0.
                        xvalue = TimeSpan.FromTicks(lTicks - m_firstUpdateTime).TotalMilliseconds;
                    }
                    else
                    {
                        // Only the first non-NaN update sets the time origin. NaN updates before
                        // it add gap points but leave the origin unset.
                        m_firstUpdateTime = lTicks;
                        m_receivedFirstUpdate = true;
                    }

                    // Set the cached mechanism
                    m_cachedDataPoints.Add(new Point(xvalue, dvalue));
                }

                // Points are published in batches of s_cachedPointsCount, here 2. So one
                // notification goes out for every two channel updates, and NaN gaps count towards
                // the batch like real points.
                if (m_cachedDataPoints.Count >= s_cachedPointsCount)
                {
                    // A new collection is built for every batch because the setter only raises the
                    // change when the reference differs. Refilling the same instance would publish
                    // nothing. The property therefore holds only the latest batch of two points,
                    // not the whole history.
                    LatestDataPoints = new PointCollection(m_cachedDataPoints);
                    m_cachedDataPoints.Clear();
                }
            }
        }

        /// <summary>
        /// The m_ display properties changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The parameters.
        /// </param>
        private void m_DisplayPropertiesChanged(object sender, EventArgs e)
        {
            GetDisplaySettingsFromChannelDatabase();
        }

        /// <summary>
        /// The GetDisplaySettingsFromChannelDatabase method.
        /// </summary>
        private void GetDisplaySettingsFromChannelDatabase()
        {
            if (m_watchChannel.Quantity != null)
            {
                string watchChannelUnit = m_watchChannel.UnitAbbreviation;
                // The label is the name alone when there is no unit, or else "Name (unit)", for
                // example "Temp (degC)". Invariant culture keeps the format independent of the
                // user's locale.
                ValueLabel = string.IsNullOrEmpty(watchChannelUnit) ? ChannelName :
                    string.Format(CultureInfo.InvariantCulture, "{0} ({1})", ChannelName, watchChannelUnit);

                // Setting a different unit clears the collected data, so values in the old unit
                // are not plotted on the same time axis as the new ones.
                Units = watchChannelUnit;
                if (m_watchChannel.ChannelDatabase != null)
                {
                    ChannelIdentifier channel = null;

                    // A channel with an unknown quantity is looked up by its user-defined unit
                    // instead of a quantity value.
                    if (m_watchChannel.Quantity != Quantity.Unknown)
                    {
                        channel = new ChannelIdentifier(ChannelName, m_watchChannel.Quantity.Value);
                    }
                    else
                    {
                        // User defined units
                        channel = new ChannelIdentifier(ChannelName, m_watchChannel.UserUnit);
                    }

                    DisplayDecimalPlaces = m_watchChannel.ChannelDatabase.GetInformation(channel).DecimalPlaces;
                    if (m_channelDatabaseMin != m_watchChannel.ChannelDatabase.GetInformation(channel).DisplayMinimum)
                    {
                        // The database values are kept in fields so that
                        // SetDisplaySettingsToChannelDatabaseDisplaySettings can reapply them
                        // later, when the override is turned off.
                        m_channelDatabaseMin = m_watchChannel.ChannelDatabase.GetInformation(channel).DisplayMinimum;
                    }

                    if (m_channelDatabaseMax != m_watchChannel.ChannelDatabase.GetInformation(channel).DisplayMaximum)
                    {
                        m_channelDatabaseMax = m_watchChannel.ChannelDatabase.GetInformation(channel).DisplayMaximum;
                    }

                    if (m_channelDatabaseColor != m_watchChannel.ChannelDatabase.GetInformation(channel).Color)
                    {
                        m_channelDatabaseColor = m_watchChannel.ChannelDatabase.GetInformation(channel).Color;
                    }

                    if (m_channelDatabaseAutoScale != m_watchChannel.ChannelDatabase.GetInformation(channel).AutoScale)
                    {
                        m_channelDatabaseAutoScale = m_watchChannel.ChannelDatabase.GetInformation(channel).AutoScale;
                    }
                }

            }

            // This runs even when Quantity is null. In that case the values last cached, or the
            // field defaults, are applied.
            if (!OverrideDisplaySettings)
            {
                SetDisplaySettingsToChannelDatabaseDisplaySettings();
            }
        }

        /// <summary>
        /// The SetDisplaySettingsToChannelDatabaseDisplaySettings method.
        /// </summary>
        private void SetDisplaySettingsToChannelDatabaseDisplaySettings()
        {
            // AutoScale is applied before the limits. If it goes from true to false, its setter
            // first copies the old SettingsMax/SettingsMin into Max/Min. The two lines below then
            // overwrite those with the database limits, because the Settings setters forward to
            // Max/Min only when AutoScale is false.
            AutoScale = m_channelDatabaseAutoScale;
            SettingsMax = m_channelDatabaseMax;
            SettingsMin = m_channelDatabaseMin;
            SelectedColor = m_channelDatabaseColor;
        }
        #endregion

        /// <summary>
        /// Empty the data collections for this GraphViewModel.
        /// </summary>
        private void ResetData()
        {
            // Clearing this flag makes the next non-NaN update the new time origin.
            m_receivedFirstUpdate = false;
            m_cachedDataPoints.Clear();
            // This empties the last published batch in place. No property change is raised for it.
            LatestDataPoints.Clear();
        }
    }
}
