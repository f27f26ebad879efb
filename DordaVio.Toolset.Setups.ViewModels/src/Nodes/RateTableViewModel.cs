namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Media;
    using DordaVio.Toolset.Setups.Channels;
    using DordaVio.Toolset.Setups.RateTables;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// Class that implements the view model for viewing and editing a <see cref="RateTable"/>.
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class RateTableViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RateTableViewModel"/> class.
        /// </summary>
        /// <param name="rateTable">
        /// The <see cref="RateTable"/> to display and edit.
        /// </param>
        /// <param name="nodeTypeBrush">
        /// The <see cref="DrawingBrush"/> instance that paints the type of node.
        /// </param>
        internal RateTableViewModel(RateTable rateTable, DrawingBrush nodeTypeBrush)
        {
            this.Table = rateTable;
            this.Table.BandwidthChanged += this.Table_BandwidthChanged;
            this.Table.HighSpeedBandwidthChanged += this.Table_HighSpeedBandwidthChanged;
            this.Table.TableTypeChanged += this.Table_TableTypeChanged;

            this.Table.RateEntries.CollectionChanged += this.RateEntries_CollectionChanged;
            // A null brush is replaced by an empty one, so bindings always get a brush.
            this.NodeTypeBrush = nodeTypeBrush ?? new DrawingBrush();
        }

        /// <summary>
        /// Gets the <see cref="DrawingBrush"/> that paints the type of the parent node.
        /// </summary>
        /// <value>
        /// The node type brush.
        /// </value>
        public DrawingBrush NodeTypeBrush { get; private set; }

        /// <summary>
        /// Gets the <see cref="RateTable"/> containing the contents of this instance.
        /// </summary>
        /// <value>
        /// The <see cref="RateTable"/> associated with this instance.
        /// </value>
        public RateTable Table { get; private set; }

        #region BandwidthUsage

        private static readonly PropertyChangedEventArgs s_bandwidthUsageChanged = new PropertyChangedEventArgs("BandwidthUsage");

        /// <summary>
        /// Gets the actual bandwidth consumed by this instance.
        /// </summary>
        /// <value>
        /// The value from 0 to 100 indicating the bandwidth usage for this instance.
        /// </value>
        public double BandwidthUsage
        {
            get
            {
                // No available bandwidth is reported as fully used (100), which also avoids
                // dividing by zero.
                if (this.Table.AvailableBandwidth == 0)
                {
                    return 100;
                }

                // The 100.0 makes the arithmetic floating point, so fractions are kept. Example:
                // 30 used of 120 available gives 25.0. The result is not clamped, so use beyond
                // what is available shows above 100.
                return (this.Table.Bandwidth * 100.0) / this.Table.AvailableBandwidth;
            }
        }
        #endregion

        #region BandwidthUsageText

        private static readonly PropertyChangedEventArgs s_bandwidthUsageTextChanged = new PropertyChangedEventArgs("BandwidthUsageText");

        /// <summary>
        /// Gets the <see cref="string"/> representing the current bandwidth usage in MB/s.
        /// </summary>
        /// <value>
        /// The <see cref="string"/> indicating the bandwidth usage for display.
        /// </value>
        /// <seealso cref="Bandwidth.Format(long, long, bool, bool)"/>.
        public string BandwidthUsageText
        {
            get
            {
                return Bandwidth.Format(this.Table.Bandwidth, this.Table.AvailableBandwidth, true, true);
            }
        }

        private void OnBandwidthUsageChanged()
        {
            // The percentage and its text come from the same two values, so both are raised
            // together.
            OnPropertyChanged(s_bandwidthUsageChanged);
            OnPropertyChanged(s_bandwidthUsageTextChanged);
        }

        #endregion
        #region HighSpeedBandwidthUsage

        private static readonly PropertyChangedEventArgs s_highSpeedBandwidthUsageChanged = new PropertyChangedEventArgs("HighSpeedBandwidthUsage");

        /// <summary>
        /// Gets the actual high speed bandwidth consumed by this instance.
        /// </summary>
        /// <value>
        /// The value from 0 to 100 indicating the high speed bandwidth usage for this instance.
        /// </value>
        public double HighSpeedBandwidthUsage
        {
            get
            {
                if (this.Table.AvailableHighSpeedBandwidth == 0)
                {
                    return 100;
                }

                return (this.Table.HighSpeedBandwidth * 100.0) / this.Table.AvailableHighSpeedBandwidth;
            }
        }
        #endregion

        #region HighSpeedBandwidthUsageText

        private static readonly PropertyChangedEventArgs s_highSpeedBandwidthUsageTextChanged = new PropertyChangedEventArgs("HighSpeedBandwidthUsageText");

        /// <summary>
        /// Gets the <see cref="string"/> representing the current high speed bandwidth usage in MB/s.
        /// </summary>
        /// <value>
        /// The <see cref="string"/> indicating the high speed bandwidth usage for display.
        /// </value>
        /// <seealso cref="Bandwidth.Format(long, long, bool, bool)"/>.
        public string HighSpeedBandwidthUsageText
        {
            get
            {
                return Bandwidth.Format(this.Table.HighSpeedBandwidth, this.Table.AvailableHighSpeedBandwidth, true, true);
            }
        }

        private void OnHighSpeedBandwidthUsageChanged()
        {
            // The high speed percentage and its text come from the same values, so both are raised
            // together.
            OnPropertyChanged(s_highSpeedBandwidthUsageChanged);
            OnPropertyChanged(s_highSpeedBandwidthUsageTextChanged);
        }
        #endregion

        /// <summary>
        /// Gets the maximum rate of the parent <see cref="Node"/> .
        /// </summary>
        /// <value>
        /// The maximum rate index.
        /// </value>
        public int MaximumRate
        {
            get { return this.Table.MaximumRate; }
        }

        /// <summary>
        /// Gets whether the contents of the <see cref="RateTable"/> can be edited by the view.
        /// </summary>
        /// <value>
        /// The value indicating whether the contents of the table are editable by the view ; <c>true</c> if editable ; otherwise <c>false</c>.
        /// </value>
        public bool IsReadOnly
        {
            get
            {
                return !this.Table.IsEditable;
            }
        }

        /// <summary>
        /// Gets a <see cref="bool"/> indicating whether the parent node support the high speed bandwidth.
        /// </summary>
        /// <value>
        /// A value indicating whether the parent node supports the high speed bandwidth.
        /// </value>
        public bool IsHighSpeedSupported
        {
            get
            {
                // High speed counts as supported only when the table's maximum rate is above the
                // highest allowed synchronous rate.
                return this.Table.MaximumRate > ChannelRequirement.MaximumAllowedSynchronousRate;
            }
        }

        #region HighSpeedBandwidthVisibility
        private void OnHighSpeedBandwidthVisibilityChanged()
        {
            OnPropertyChanged(s_highSpeedBandwidthVisibilityChanged);
        }

        private static readonly PropertyChangedEventArgs s_highSpeedBandwidthVisibilityChanged = new PropertyChangedEventArgs("HighSpeedBandwidthVisibility");

        /// <summary>
        /// Gets the visibility of the high speed bandwidth.
        /// </summary>
        /// <value>
        /// The visibility of the high speed bandwidth.
        /// </value>
        public Visibility HighSpeedBandwidthVisibility
        {
            get
            {
                if (!this.IsHighSpeedSupported)
                {
                    // Collapsed rather than Hidden, so the layout gives up the space the high
                    // speed display would take.
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }
        #endregion

        /// <summary>
        /// Gets a system rate collection with those that are equal or lesser to the maximum rate.
        /// </summary>
        /// <value>
        /// The rates.
        /// </value>
        /// <remarks>
        /// This property does not change, if <see cref="P:MaximumRate" /> changes.
        /// </remarks>
        public IEnumerable<int> Rates
        {
            get
            {
                // Without a setup the sequence is empty. It is recomputed on every enumeration
                // rather than cached.
                if (this.Table.Setup != null)
                {
                    int maximumRate = this.MaximumRate;
                    // Enumeration stops at the first rate above the maximum, so later system rates
                    // are never returned even if smaller. Example: rates 10, 100, 1000 with
                    // maximum 100 yield 10 and 100.
                    foreach (int rate in this.Table.Setup.DeviceParameters.SystemRates)
                    {
                        if (rate > maximumRate)
                        {
                            break;
                        }

                        yield return rate;
                    }
                }
            }
        }

        #region RateEntriesChanged
        /// <summary>
        /// Indicates that the content of a rate entry in the <see cref="Table"/> has changed.
        /// </summary>
        /// <remarks>
        /// It allows the view to update the panel so that the correct number of columns are shown.
        /// </remarks>
        public event System.EventHandler RateEntriesChanged;
        private void OnRateEntriesChanged(System.EventArgs args)
        {
            // Without subscribers the change is dropped.
            if (RateEntriesChanged != null)
            {
                RateEntriesChanged(this, args);
            }
        }
        #endregion

        private void Table_TableTypeChanged(object sender, System.EventArgs e)
        {
            // A change of table type can affect both bandwidths and whether high speed applies, so
            // all three are raised again.
            this.OnBandwidthUsageChanged();
            this.OnHighSpeedBandwidthUsageChanged();
            this.OnHighSpeedBandwidthVisibilityChanged();
        }

        private void Table_BandwidthChanged(object sender, System.EventArgs e)
        {
            this.OnBandwidthUsageChanged();
        }

        private void Table_HighSpeedBandwidthChanged(object sender, System.EventArgs e)
        {
            this.OnHighSpeedBandwidthUsageChanged();
        }

        private void RateEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change to the entries, whatever its kind, is passed on as a plain event without
            // the collection details.
            this.OnRateEntriesChanged(System.EventArgs.Empty);
        }
    }
}
