/*
 * Tracks the live values of one named telltale channel in the watch window, keyed by lap number,
 * and shows them scaled into the channel's display unit. The constructor hooks the watch context's
 * channel-database, device and service-change events, then attaches to the current telltale
 * service. When the context swaps services, the object unhooks first and rehooks afterwards, and
 * each rehook recomputes the unit, gain, offset and format. New values arrive through
 * ITelltaleClient.ValuesUpdated and are posted to the dispatcher captured at construction. There
 * they replace the whole value dictionary before the change events fire, and Dispose detaches
 * everything and stops later updates.
 */
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.Extensions;
using DordaVio.Toolset.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Threading;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    /// <summary>
    /// Simple view model for a Watch Window telltale.
    /// </summary>
    [DebuggerDisplay("{ChannelName}")]
    public sealed class TelltaleViewModel : NotifyPropertyChangedBase, ITelltaleClient, IDisposable, IEnumerable<double>
    {
        //////////////////////////////////////////////////////////////////////
        //
        //  Constants
        //
        //////////////////////////////////////////////////////////////////////

        #region Constants

        private static readonly PropertyChangedEventArgs s_countPropertyChangedEventArgs
            = new PropertyChangedEventArgs("Count");

        /// <summary>
        /// WPF bindings listen for "Item[]" to refresh indexer bindings, so this is raised whenever
        /// either the values or the scaling the indexer applies change.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_itemPropertyChangedEventArgs
            = new PropertyChangedEventArgs("Item[]");

        /// <summary>
        /// This shared instance and the next one are reused for every ValuesChanged raise, so
        /// handlers must not modify them; CountChanged tells listeners whether the number of laps
        /// differs from before.
        /// </summary>
        private static readonly TelltaleViewModelValuesChangedEventArgs s_valuesChangedEventArgs
            = new TelltaleViewModelValuesChangedEventArgs() { CountChanged = false };

        private static readonly TelltaleViewModelValuesChangedEventArgs s_valuesAndCountChangedEventArgs
            = new TelltaleViewModelValuesChangedEventArgs() { CountChanged = true };

        #endregion

        //////////////////////////////////////////////////////////////////////
        //
        //  Fields
        //
        //////////////////////////////////////////////////////////////////////

        #region Fields

        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Set to null by Dispose; later hookup code checks for null and then skips reattaching.
        /// </summary>
        private WatchSectionContext m_watchContext;
        private ITelltaleService m_telltaleService;

        /// <summary>
        /// Filled by TryGetValue in UpdateTelltaleProperties and null when the service has no
        /// telltale with this channel name.
        /// </summary>
        private TelltaleInformation m_telltaleInfo;
        /// <summary>
        /// True only after Subscribe returned without throwing, so Unsubscribe is sent only for a
        /// subscription that exists.
        /// </summary>
        private bool m_subscribed;

        /// <summary>
        /// Raw values keyed by lap number, before display scaling; the whole dictionary is replaced
        /// by UpdateValues and is never edited in place.
        /// </summary>
        private IDictionary<int, double> m_values = new Dictionary<int, double>();
        /// <summary>
        /// The indexer computes display = raw * gain + offset; these fields are reset to 1 and 0
        /// whenever no unit conversion applies.
        /// </summary>
        private double m_displayGain = 1.0;
        private double m_displayOffset;

        /// <summary>
        /// When this is empty, NameWithUnit is just the channel name.
        /// </summary>
        private string m_unitString;
        private string m_formatSpecifier;
        
        /// <summary>
        /// Checked by UpdateValues because dispatcher callbacks queued before Dispose can still run
        /// after it.
        /// </summary>
        private bool m_isDisposed;

        #endregion

        //////////////////////////////////////////////////////////////////////
        //
        //  Constructors
        //
        //////////////////////////////////////////////////////////////////////

        #region Constructors

        internal TelltaleViewModel(string name,
                                   WatchSectionContext watchContext)
        {
            // An empty name is rejected as well, but still reported as ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (null == watchContext)
            {
                throw new ArgumentNullException("watchContext");
            }

            this.ChannelName = name;

            m_watchContext = watchContext;
            // Each subscription made here is removed in Dispose; otherwise the context's events
            // would keep this object alive.
            m_watchContext.ChannelDatabase.ChannelsEdited
                += ChannelDatabase_ChannelsEdited;
            m_watchContext.CommsManager.ActiveDeviceChanging
                += CommsManager_ActiveDeviceChanging;
            // The Changing/Changed pair lets the object drop its subscription on the old service
            // before the swap and attach to the new service afterwards.
            m_watchContext.TelltaleServiceChanging
                += this.m_watchContext_TelltaleServiceChanging;
            m_watchContext.TelltaleServiceChanged
                += this.m_watchContext_TelltaleServiceChanged;
            // Runs last, once the context is stored; it also computes the initial unit, gain and
            // format through HookupTelltale when a service exists.
            this.HookupTelltaleService();
        }

        #endregion

        //////////////////////////////////////////////////////////////////////
        //
        //  IDisposable implementation
        //
        //////////////////////////////////////////////////////////////////////

        #region IDisposable methods

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(false) does nothing, since only managed event links are held; a second
        /// Dispose(true) is harmless because every step is guarded by a null check or the
        /// subscribed flag.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooked before the context is cleared, while the service reference is still
                // valid.
                this.UnhookTelltaleService();
                if (null != m_watchContext)
                {
                    m_watchContext.ChannelDatabase.ChannelsEdited
                        -= ChannelDatabase_ChannelsEdited;
                    m_watchContext.CommsManager.ActiveDeviceChanging
                        -= CommsManager_ActiveDeviceChanging;
                    m_watchContext.TelltaleServiceChanging
                        -= this.m_watchContext_TelltaleServiceChanging;
                    m_watchContext.TelltaleServiceChanged
                        -= this.m_watchContext_TelltaleServiceChanged;
                    // With the context gone, later calls to HookupTelltaleService attach nothing.
                    m_watchContext = null;
                }

                m_isDisposed = true;
            }
        }

        #endregion

        //////////////////////////////////////////////////////////////////////
        //
        //  Properties
        //
        //////////////////////////////////////////////////////////////////////

        #region Properties

        public string ChannelName { get; private set; }

        /// <summary>
        /// Example: channel "Speed" with unit string "km/h" gives "Speed (km/h)"; with an empty
        /// unit string it gives just "Speed".
        /// </summary>
        public string NameWithUnit
        {
            get
            {
                var ret = this.ChannelName;
                if (!string.IsNullOrEmpty(m_unitString))
                {
                    ret += " (" + m_unitString + ")";
                }


                return ret;
            }
        }
        /// <summary>
        /// Raised on every UpdateTelltaleProperties run, even when the text is unchanged.
        /// </summary>
        public event EventHandler NameWithUnitChanged;
        private void OnNameWithUnitChanged(EventArgs args)
        {
            if (null != NameWithUnitChanged)
            {
                NameWithUnitChanged(this, args);
            }
            OnPropertyChanged(new PropertyChangedEventArgs("NameWithUnit"));
        }

        #region Count property

        /// <summary>
        /// Number of laps that have a value; unaffected by scaling.
        /// </summary>
        public int Count
        {
            get { return m_values.Count; }
        }

        #endregion

        #region Item[] property

        /// <summary>
        /// The index is a lap-number key, not a position, so a lap with no value returns NaN
        /// instead of throwing. Example: raw value 10 with gain 3.6 and offset 0 gives 36.
        /// </summary>
        public double this[int index]
        {
            get
            {
                double ret = double.NaN;
                double value;
                if (m_values.TryGetValue(index, out value))
                {
                    ret = value * m_displayGain + m_displayOffset;
                }

                return ret;
            }
        }

        /// <summary>
        /// UpdateValues raises this before its PropertyChanged notifications.
        /// </summary>
        public event EventHandler<TelltaleViewModelValuesChangedEventArgs> ValuesChanged;
        private void OnValuesChanged(TelltaleViewModelValuesChangedEventArgs args)
        {
            if (null != ValuesChanged)
            {
                ValuesChanged(this, args);
            }
        }

        /// <summary>
        /// Asks whether any lap has a value, by passing the raw dictionary to the project's Any
        /// extension.
        /// </summary>
        public bool Any()
        {
            return EnumerableExtensions.Any(m_values);
        }
        #endregion

        #region FormatSpecifier property
        /// <summary>
        /// Only UpdateTelltaleProperties sets this, and the change events fire only when the string
        /// actually differs.
        /// </summary>
        public string FormatSpecifier
        {
            get { return m_formatSpecifier; }
            private set
            {
                if (m_formatSpecifier != value)
                {
                    m_formatSpecifier = value;

                    this.OnFormatSpecifierChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler FormatSpecifierChanged;
        private void OnFormatSpecifierChanged(EventArgs args)
        {
            if (null != FormatSpecifierChanged)
            {
                FormatSpecifierChanged(this, args);
            }
            this.OnPropertyChanged(new PropertyChangedEventArgs("FormatSpecifier"));
        }
        #endregion

        #endregion

        //////////////////////////////////////////////////////////////////////
        //
        //  Telltale private methods
        //
        //////////////////////////////////////////////////////////////////////

        #region Telltale private methods

        private void m_watchContext_TelltaleServiceChanging(object sender, EventArgs e)
        {
            // The subscription must be dropped while the old service is still current, so
            // Unsubscribe reaches the service that holds it.
            this.UnhookTelltaleService();
        }

        private void m_watchContext_TelltaleServiceChanged(object sender, EventArgs e)
        {
            this.HookupTelltaleService();
        }

        /// <summary>
        /// Hooks up to the telltale service, which can be changed when a
        /// different device is selected.
        /// </summary>
        private void HookupTelltaleService()
        {
            // Unhooking first ensures at most one TelltalesChanged handler and one subscription at
            // a time.
            this.UnhookTelltaleService();

            if (null != m_watchContext)
            {
                // If the context has no service, the object stays detached and the display
                // properties are not recomputed here.
                m_telltaleService = m_watchContext.TelltaleService;
                if (null != m_telltaleService)
                {
                    m_telltaleService.TelltalesChanged
                        += m_telltaleService_TelltalesChanged;
                    this.HookupTelltale();
                }
            }
        }

        private void UnhookTelltaleService()
        {
            // Must run before the field is cleared, because unsubscribing needs the current
            // service reference.
            this.UnhookTelltale();

            if (null != m_telltaleService)
            {
                m_telltaleService.TelltalesChanged -= m_telltaleService_TelltalesChanged;
                m_telltaleService = null;
            }
        }

        /// <summary>
        /// The set of telltales changed, so the object checks again whether this channel exists and
        /// resubscribes.
        /// </summary>
        private void m_telltaleService_TelltalesChanged(object sender, EventArgs e)
        {
            this.HookupTelltale();
        }

        /// <summary>
        /// Clears the shown values by swapping in an empty dictionary; this runs directly on the
        /// event's thread, not through the dispatcher.
        /// </summary>
        private void CommsManager_ActiveDeviceChanging(object sender, EventArgs e)
        {
            this.UpdateValues(new Dictionary<int, double>());
        }

        private void ChannelDatabase_ChannelsEdited(
            object sender,
            ChannelsEditedEventArgs e)
        {
            this.UpdateTelltaleProperties();
        }

        /// <summary>
        /// Updates unit string and display gain based on telltale and channel
        /// database. Either change in telltale or channel database require unit
        /// update.
        /// </summary>
        private void UpdateTelltaleProperties()
        {
            // Default to two decimal places.
            int decimalPlaces = 2;

            // Reset first, so a telltale that has vanished or a unit that cannot be converted
            // falls back to no unit and identity scaling.
            m_unitString = string.Empty;
            m_displayGain = 1.0;
            m_displayOffset = 0.0;

            // TryGetValue sets the out field to null when it fails; the explicit null assignment
            // also covers the case where there is no service.
            if (null == m_telltaleService
                || !m_telltaleService.Telltales.TryGetValue(
                    this.ChannelName,
                    out m_telltaleInfo))
            {
                // Telltale no longer exists.
                m_telltaleInfo = null;
            }
            if (null != m_telltaleInfo)
            {
                // Custom quantities are looked up by their user-unit string, and all other
                // quantities by the quantity itself.
                var channelInfo = m_telltaleInfo.Quantity == Quantity.Custom
                    ? m_watchContext.ChannelDatabase.GetInformation(
                    new ChannelIdentifier(
                        m_telltaleInfo.ChannelName,
                        m_telltaleInfo.UserUnit))
                    : m_watchContext.ChannelDatabase.GetInformation(
                    new ChannelIdentifier(
                        m_telltaleInfo.ChannelName,
                        m_telltaleInfo.Quantity));

                if (m_telltaleInfo.Quantity == Quantity.Custom)
                {
                    // We're dealing with a user unit.
                    m_unitString = m_telltaleInfo.UserUnit;
                }
                else if (UnitsDatabase.Instance.IsValidUnit(
                    m_telltaleInfo.Quantity,
                    channelInfo.Unit))
                {
                    m_unitString = UnitsDatabase.Instance.UnitAbbr(
                        m_telltaleInfo.Quantity,
                        channelInfo.Unit);

                    // Gain and offset convert from Unit.NULL to the channel's unit, matching the
                    // raw * gain + offset formula in the indexer.
                    m_displayGain = UnitsDatabase.Instance.Gain(
                        m_telltaleInfo.Quantity,
                        Unit.NULL,
                        channelInfo.Unit);

                    m_displayOffset = UnitsDatabase.Instance.Offset(
                        m_telltaleInfo.Quantity,
                        Unit.NULL,
                        channelInfo.Unit);
                }

                // Taken from channel info for custom quantities too, where gain and offset stay at
                // 1 and 0.
                decimalPlaces = channelInfo.DecimalPlaces;
            }

            // Negative decimal places are clamped: 3 gives "F3", and -1 gives "F0".
            this.FormatSpecifier = string.Format(
                CultureInfo.CurrentCulture,
                "F{0}",
                decimalPlaces >= 0 ? decimalPlaces : 0);

            // Both are raised every time, because a change in gain or offset alters every indexed
            // value.
            this.OnNameWithUnitChanged(EventArgs.Empty);
            this.OnPropertyChanged(s_itemPropertyChangedEventArgs);
        }

        private void HookupTelltale()
        {
            this.UnhookTelltale();

            // Subscribes only when the service lists this channel; otherwise the object stays
            // unsubscribed, but its properties are still refreshed to the defaults.
            if (null != m_telltaleService
                && m_telltaleService.Telltales.ContainsKey(this.ChannelName))
            {
                try
                {
                    // An ArgumentException from Subscribe is swallowed, which leaves m_subscribed
                    // false so no Unsubscribe is sent later.
                    m_telltaleService.Subscribe(new ITelltaleClient[] { this });
                    m_subscribed = true;
                }
                catch (ArgumentException)
                {
                    // Ignored.
                }
            }

            this.UpdateTelltaleProperties();
        }

        private void UnhookTelltale()
        {
            if (m_subscribed)
            {
                // The flag is cleared before the call, so an exception thrown by Unsubscribe does
                // not lead to a repeat attempt.
                m_subscribed = false;
                if (null != m_telltaleService)
                {
                    m_telltaleService.Unsubscribe(new ITelltaleClient[] { this });
                }
            }
        }

        /// <summary>
        /// Stores the caller's dictionary by reference instead of copying it.
        /// </summary>
        private void UpdateValues(IDictionary<int, double> valuesByLapNumber)
        {
            if (!m_isDisposed)
            {
                // Counts are compared before the swap: going from 5 laps to 6 raises Count and
                // Item[], while a second 6-lap update raises only Item[].
                bool countChanged = this.Count != valuesByLapNumber.Count;
                m_values = valuesByLapNumber;
                this.OnValuesChanged(
                    countChanged
                        ? s_valuesAndCountChangedEventArgs
                        : s_valuesChangedEventArgs);

                if (countChanged)
                {
                    this.OnPropertyChanged(s_countPropertyChangedEventArgs);
                }
                this.OnPropertyChanged(s_itemPropertyChangedEventArgs);
            }
        }

        #endregion

        //////////////////////////////////////////////////////////////////////
        //
        //  ITelltaleClient implementation
        //
        //////////////////////////////////////////////////////////////////////

        #region ITelltaleClient implementation
        string ITelltaleClient.TelltaleChannelName { get { return this.ChannelName; } }
        /// <summary>
        /// A null argument throws on the caller's thread; a valid one is applied later on the
        /// dispatcher thread.
        /// </summary>
        void ITelltaleClient.ValuesUpdated(IDictionary<int, double> valuesByLapNumber)
        {
            if (null == valuesByLapNumber)
            {
                throw new ArgumentNullException("valuesByLapNumber");
            }

            // BeginInvoke queues the update without waiting, so the service thread is not blocked,
            // and updates are applied in the order they were queued.
            m_dispatcher.BeginInvoke(
                new Action(() =>
                {
                    this.UpdateValues(valuesByLapNumber);
                }));
        }
        #endregion

        //////////////////////////////////////////////////////////////////////
        //
        //  IEnumerable<double> implementation
        //
        //////////////////////////////////////////////////////////////////////

        #region IEnumerable<double> implementation
        public IEnumerator<double> GetEnumerator()
        {
            // Yields raw, unscaled values, unlike the indexer, in the dictionary's own order,
            // which need not follow lap number.
            return m_values.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion
    }
}
