/*
 * Orders channel identifiers for display and drives the loading of a channels view whose view
 * model comes from the DataContext. The Loaded, IsVisibleChanged and DataContextChanged handlers
 * share the m_loadRequested flag, so filtering is queued at most once per data context and only
 * while the control is visible. Changing the data context moves that view model's command bindings
 * onto the control, gives it the list box's selected items and clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.PropertyDatabases;
using Research = DordaVio;

namespace DordaVio.Toolset.Shell.Channels
{
    /// <summary>
    /// Interaction logic for ChannelsSection.xaml
    /// </summary>
    public partial class ChannelsSection : UserControl
    {
        /// <summary>
        /// True once a load has been queued for the current data context; only a data context
        /// change clears it.
        /// </summary>
        bool m_loadRequested;

        /// <summary>
        ///     Constructor.
        /// </summary>
        public ChannelsSection() 
        {
            InitializeComponent();

            Loaded += this.ChannelsSection_Loaded;
            DataContextChanged += this.ChannelsSection_DataContextChanged;
            IsVisibleChanged += this.ChannelsSection_IsVisibleChanged;
        }
        private void ChannelsSection_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsLoaded is checked because visibility can change before Loaded fires, and the
            // Loaded handler covers that case.
            if ( IsLoaded && IsVisible && !m_loadRequested )
            {
                Load();
            }
        }
        private void ChannelsSection_Loaded(object sender, RoutedEventArgs e)
        {
            if ( IsVisible && !m_loadRequested )
            {
                Load();
            }
        }
        private void ChannelsSection_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Cleared first so bindings from a previous view model are not kept beside the new
            // ones, and none remain when the new context is not a ChannelsViewModel.
            CommandBindings.Clear();
            ChannelsViewModel vm = DataContext as ChannelsViewModel;
            if ( vm != null )
            {
                vm.SubscribeToSelectedItems( ChannelNamesListBox.SelectedItems );
                foreach ( System.Windows.Input.CommandBinding binding in vm.CommandBindings )
                {
                    CommandBindings.Add(binding);
                }
            }
            // A new data context always needs a fresh load; if the control is hidden now, the
            // Loaded or IsVisibleChanged handler picks the load up later.
            m_loadRequested = false;
            if ( IsVisible )
            {
                Load();
            }
        }
        private void Load()
        {
            // Background priority runs the filtering after work already queued at higher
            // priorities; the lambda reads DataContext when it runs, not when it is queued.
            Dispatcher.BeginInvoke( new Action(() => {
                ChannelsViewModel vm = DataContext as ChannelsViewModel;
                if ( vm != null )
                {
                    vm.FilterCollection();
                }
                Diagnostics.Log.Add(Diagnostics.Severity.Debug, "ChannelsSection", "Loaded Channels section");
            }), System.Windows.Threading.DispatcherPriority.Background );
            // Set as soon as the work is queued, so a Loaded or visibility event that arrives
            // before it runs does not queue a second load.
            m_loadRequested = true;
        }
    }

    /// <summary>
    ///     An ordering of Channel Identifiers suitable for presentation.
    /// </summary>
    public class ChannelIdentifierComparerForUI : IComparer<ChannelIdentifier>
    {
        #region Static instance
        /// <summary>
        /// An instance of the comparer.
        /// </summary>
        public static readonly ChannelIdentifierComparerForUI Instance = new ChannelIdentifierComparerForUI();
        #endregion

        #region ChannelIdentifier comparison
        /// <summary>
        /// Natural string comparison of two <see cref="ChannelIdentifier"/> Names, then by quantity or user unit.
        /// </summary>
        /// <param name="x">The first ChannelIdentifier</param>
        /// <param name="y">The second ChannelIdentifier</param>
        /// <returns>An integer that indicates the lexical relationship between the two comparands.</returns>
        public Int32 Compare(ChannelIdentifier x, ChannelIdentifier y)
        {
            // A null identifier sorts before any non-null one, and two nulls compare equal.
            Int32 result;
            if (x == null)
            {
                if (y == null)
                {
                    result = 0;
                }
                else
                {
                    result = -1;
                }
            }
            else if (y == null)
            {
                result = 1;
            }
            else
            {
                result = Research.NaturalStringComparer.Instance.Compare(x.Name, y.Name);
                if ( result == 0 )
                {
                    // When the natural comparison calls two names equal, the ordinal comparison
                    // breaks the tie so that different names still get a fixed order.
                    result = StringComparer.Ordinal.Compare(x.Name, y.Name);
                    if ( result == 0 ) 
                    {
                        // Different quantities are ordered by their unit-database descriptions,
                        // ignoring case, and this gives 0 when the two descriptions match.
                        if ( x.Quantity != y.Quantity )
                        {
                            result = 
                                StringComparer.CurrentCultureIgnoreCase.Compare(Research.UnitsDatabase.Instance.QuantityDesc(x.Quantity), Research.UnitsDatabase.Instance.QuantityDesc(y.Quantity));
                        }
                        else if ( x.Quantity == Quantity.None )
                        {
                            // With no quantity on either side, the user-entered unit strings
                            // decide the order instead.
                            result = StringComparer.CurrentCultureIgnoreCase.Compare(x.UserUnit, y.UserUnit);
                        }
                        else
                        {
                            result = 0;
                        }
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
