#define CODE_ANALYSIS

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Nodes;
using DordaVio.Toolset.Setups.RateTables;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
#pragma warning disable 618
    /// <summary>
    ///     A root view model for <see cref="ChannelRatesNode"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core"), DefaultView(typeof(ChannelRatesView))]
    public class ChannelRatesRootViewModel : ViewModelBase, IRootViewModel
    {
        /// <summary>
        ///     Event Arguments for the <see cref="RowsChanged"/> event.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_rowsChangedArgs = new PropertyChangedEventArgs("Rows");
        /// <summary>
        ///     Event Arguments for the <see cref="ShowUnusedChannels"/> event.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_showUnusedChannelsChangedEventArgs = new PropertyChangedEventArgs("ShowUnusedChannels");
        /// <summary>
        ///     Event Arguments for the <see cref="ShowDiagnosticChannels"/> event.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_showDiagnosticChannelsChangedEventArgs = new PropertyChangedEventArgs("ShowDiagnosticChannels");

        #region Fields
        /// <summary>
        ///     The <see cref="ISetupNavigator"/> that contains this view model
        ///     instance.  Used to navigate to other view models.  
        ///     This field is read-only.
        /// </summary>
        private readonly ISetupNavigator m_navigator;

        /// <summary>
        ///     Raised when the rows (channel w/ rates) in this node have
        ///     changed.
        /// </summary>
        private EventHandler m_rowsChanged;

        /// <summary>
        ///     A name filter that determines which channels should be
        ///     displayed as rows.
        /// </summary>
        private readonly NameFilter m_filter = new NameFilter();

        /// <summary>
        ///     Child view models
        /// </summary>
        private DiagnosticsOptionsProxy m_diagnosticOptionsProxy;
        private readonly List<RateTableViewModel> m_rateTables = new List<RateTableViewModel>();

        /// <summary>
        ///     Collection of rows (<see cref="ChannelRatesRowViewModel"/>) to display. 
        /// </summary>
        private ListCollectionView m_rows;

        /// <summary>
        ///     Object used to sort rows.  This field is read-only.
        /// </summary>
        private readonly RowComparer m_rowComparer = new RowComparer();

        private RateTable m_rateTableToCompare;

        /// <summary>
        ///     A flag used to determine if the diagnostic channels should be
        ///     shown.
        /// </summary>
        private bool m_showDiagnosticChannels;

        /// <summary>
        ///     A flag indicating that this node should rebuild itself.
        /// </summary>
        private bool m_needsRefresh;

        /// <summary>
        ///     Determines if this node shows protected channels.
        /// </summary>
        private bool m_showProtectedChannels;

        /// <summary>
        ///     An undo / redo token that represents an UNDO transaction bracket.
        /// </summary>
        private UndoRedoToken m_undoToken;

        /// <summary>
        ///     Dictionary of cached brushes by <see cref="RateTable"/>
        ///     type.
        /// </summary>
        private static readonly Dictionary<Type, DrawingBrush> s_nodeTypeBrushCache = CreateNodeTypeBrushCache();
        #endregion

        /// <summary>
        ///     Initializes a new instance of the <see cref="ChannelRatesRootViewModel"/> class.
        /// </summary>
        /// <param name="navigator">
        ///     An <see cref="ISetupNavigator"/> object that contains this node.  This
        ///     parameter cannot be null.
        /// </param>
        /// <param name="element">
        ///     The element (<see cref="ChannelRatesNode"/>) that bridges 
        ///     to this view model and bridges to the model (the node).
        ///     This parameter cannot be null.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        ///  Either <paramref name="navigator"/> or <paramref name="element"/>
        ///  are null.
        /// </exception>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "navigator")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public ChannelRatesRootViewModel(ISetupNavigator navigator, SetupElement element)
            : base(element.FindSetupNode<ChannelRatesNode>())
        {
            if (element == null)
            {
                throw new System.ArgumentNullException("element");
            }

            if (navigator == null)
            {
                throw new System.ArgumentNullException("navigator");
            }

            // The element is validated after the base constructor has already called FindSetupNode
            // on it, so a null element fails there with a NullReferenceException before this
            // ArgumentNullException is reached.
            m_navigator = navigator;

            Node = (ChannelRatesNode)SetupElement;
            Node.Setup.ResourcesChanged += Setup_ResourcesChanged;
            Node.RateTablesChanged += Node_RateTablesChanged;

            // Setting the property here calls MarkDirty, but rows do not exist yet, so that only
            // clears the dirty flag. BuildRows below applies the value.
            ShowDiagnosticChannels = Metadata.MetadataContext.Current.DiagnosticOptions.ShowDiagnosticResources;
            m_diagnosticOptionsProxy = new DiagnosticsOptionsProxy(
                Metadata.MetadataContext.Current.DiagnosticOptions,
                () => MarkDirty()
            );

            BuildRows();

            // Subscribed after the rows are built, so a filter change can never trigger a refresh
            // before rows exist.
            Filter.FilterChanged += Filter_FilterChanged;
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                // Disposing the rows unhooks their rate entry handlers, so the node's rate tables
                // stop keeping this view model alive.
                CleanUpRows();
                if (m_diagnosticOptionsProxy != null)
                {
                    m_diagnosticOptionsProxy.Dispose();
                    m_diagnosticOptionsProxy = null;
                }

                if (Node != null)
                {
                    Node.Setup.ResourcesChanged -= Setup_ResourcesChanged;
                    Node.RateTablesChanged -= Node_RateTablesChanged;

                    Node = null;
                }

                if (Filter != null)
                {
                    Filter.FilterChanged -= Filter_FilterChanged;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        ///  Gets a NameFilter which may be used to show only a subset of rows in this node.
        /// </summary>
        public NameFilter Filter
        {
            get { return m_filter; }
        }

        /// <summary>
        ///     Gets the rows (<see cref="ChannelRatesRowViewModel"/>) that
        ///     should be displayed in the node. Changes to this collection are
        ///     reflected in the UI.
        /// </summary>
        public ICollectionView Rows
        {
            get { return m_rows; }
        }

        /// <summary>
        ///     Raised when <see cref="Rows"/> has changed.
        /// </summary>
        public event EventHandler RowsChanged
        {
            add { m_rowsChanged += value; }
            remove { m_rowsChanged -= value; }
        }

        /// <summary>
        ///     Invoke the <see cref="RowsChanged"/> event with
        ///     the value provided.
        /// </summary>
        /// <param name="args">
        ///     The <see cref="EventArgs"/> to pass to <see cref="RowsChanged"/> 
        ///     when it is raised.
        /// </param>
        protected virtual void OnRowsChanged(EventArgs args)
        {
            if (m_rowsChanged != null)
            {
                m_rowsChanged(this, args);
            }

            OnPropertyChanged(s_rowsChangedArgs);
        }

        /// <summary>
        ///     Gets or sets a flag which indicates if <see cref="Rows"/>
        ///     should show hidden (aka diagnostic) resources.
        /// </summary>
        public bool ShowDiagnosticChannels
        {
            get { return m_showDiagnosticChannels; }

            set
            {

                if(m_showDiagnosticChannels != value)
                {
                    m_showDiagnosticChannels = value;
                    MarkDirty();
                    OnPropertyChanged(s_showDiagnosticChannelsChangedEventArgs);
                }
            }
        }

        /// <summary>
        ///     Gets or sets a flag that determines if unused channels should be displayed.
        /// </summary>
        public bool ShowUnusedChannels
        {
            get { return NodesSettings.Default.ChannelRatesShowUnusedChannels; }
            set
            {
                if (NodesSettings.Default.ChannelRatesShowUnusedChannels != value)
                {
                    NodesSettings.Default.ChannelRatesShowUnusedChannels = value;
                    // The flag is stored in user settings and saved right away, so the choice is
                    // kept across sessions and shared by every instance.
                    NodesSettings.Default.Save();
                    MarkDirty();
                    OnPropertyChanged(s_showUnusedChannelsChangedEventArgs);
                }
            }
        }

        /// <summary>
        ///     Gets a collection references to <see cref="RateTableViewModel"/> that 
        ///     correspond to <see cref="RateTable"/>s in the underlying setup.
        /// </summary>
        public ICollection<RateTableViewModel> RateTables
        {
            get { return m_rateTables; }
        }

        /// <summary>
        ///     Gets the <see cref="ChannelRatesNode"/> that this view model represents.
        /// </summary>
        public ChannelRatesNode Node { get; private set; }

        /// <summary>
        ///     Signals that a set of destructive changes to <see cref="Rows"/> is beginning
        ///     and that there is a following call to <see cref="StopTransaction"/> to bracket
        ///     the end of the set.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "StopTransaction")]
        public void StartTransaction()
        {
            // Transactions cannot nest. Each StartTransaction must be matched by a StopTransaction
            // before another one starts.
            if (m_undoToken != null)
            {
                // This is a .Net exception, pogram may continue but there is a likely coding error
                throw new System.InvalidOperationException("Undo Transaction imbalance detected. A call to StopTransaction has been missed.");
            }

            m_undoToken = Node.Setup.GetUndoToken(Properties.Resources.SetChannelRates);
        }

        /// <summary>
        ///     Signals that a set of destructive changes to <see cref="Rows"/> is ending.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "StartTransaction")]
        public void StopTransaction()
        {
            if (m_undoToken == null)
            {
                // This is a .Net exception, pogram may continue but there is a likely coding error
                throw new System.InvalidOperationException("Undo Transaction imbalance detected. A call to StartTransaction has been missed.");
            }

            // Disposing the token closes the undo bracket, so all rate edits made since
            // StartTransaction become a single undo step.
            m_undoToken.Dispose();
            m_undoToken = null;

            // Rows are refreshed only after the batch ends, so filtering and sorting reflect all
            // of its edits together.
            MarkDirty();
        }

        /// <summary>
        ///     Gets or sets a flag which determines if the <see cref="Rows"/> are being sorted
        ///     by rate.
        /// </summary>
        public bool ComparingRates
        {
            get { return m_rowComparer.ComparingRates; }
            set { m_rowComparer.ComparingRates = value; }
        }

        /// <summary>
        ///     Gets or sets the index of the <see cref="RateTableViewModel"/> that is used to sort
        ///     the <see cref="Rows"/> by rate.
        /// </summary>
        public int RateTableToCompare
        { 
            get { return m_rowComparer.RateTableToCompare; }

            set 
            { 
                m_rowComparer.RateTableToCompare = value;

                // ElementAtOrDefault yields null for an index that is out of range, which makes
                // BuildRows skip re-resolving the sort table.
                m_rateTableToCompare = Node.RateTables.ElementAtOrDefault(value);
            }
        }

        /// <summary>
        ///     Gets or sets the sort direction that should be used when sorting
        ///     the <see cref="Rows"/>.
        /// </summary>
        public ListSortDirection SortDirection
        { 
            get { return m_rowComparer.SortDirection; }
            set { m_rowComparer.SortDirection = value; }
        }

        /// <summary>
        ///     Gets a value which indicates if the <see cref="Node"/> is performing a coordinated action
        ///     such as pasting a variable number of channels.
        /// </summary>
        /// <value>
        ///     True if the node is performing a coordinated action, and false otherwise.
        /// </value>
        public bool PerformingEdit { get; internal set; }

        /// <summary>
        ///     Callback invoked when the <see cref="Node"/> has changed it's collection of
        ///     <see cref="RateTables"/>.
        /// </summary>
        /// <param name="sender">
        ///   The object that has invoked this callback.  This parameter may have a null value.
        /// </param>
        /// <param name="e">
        ///   An <see cref="EventArgs"/> objec that describes the event.  This parameter
        ///   may not have a null value.
        /// </param>
        private void Node_RateTablesChanged(object sender, EventArgs e)
        {
            BuildRows();
        }

        /// <summary>
        ///     Callback invoked when the <see cref="Node.Setup"/> has changed.
        /// </summary>
        /// <param name="sender">
        ///   The object that has invoked this callback.  This parameter may have a null value.
        /// </param>
        /// <param name="e">
        ///   An <see cref="System.EventArgs"/>, which is a <see cref="ResourcesChangedEventArgs"/>, that describes the event.  This parameter
        ///   may not have a null value.
        /// </param>
        private void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
        {
            if(e.ResourceType == typeof(Channels.ChannelKey))
            {
                BuildRows();
            }
        }

        /// <summary>
        ///     Build the rows for the <see cref="ChannelRatesRootViewModel"/> based on
        ///     the <see cref="ChannelRatesRootViewModel.SetupElement"/> provided in the constructor.
        /// </summary>
        private void BuildRows()
        {
            // The comparer keeps only an index, so after a rebuild the remembered rate table is
            // looked up again to keep sorting on the same table even when its position has moved.
            // If the table is gone, sorting falls back to the first table.
            if(m_rateTableToCompare != null)
            {
                // If the setup IS the same, update RateTableToCompare
                if(Node.RateTables.Contains(m_rateTableToCompare))
                {
                    m_rowComparer.RateTableToCompare = Node.RateTables.ToList().IndexOf(m_rateTableToCompare);
                }
                else
                {
                    // IF the setup is NOT the same, wipe out RateTableToCompare
                    m_rowComparer.RateTableToCompare = 0;
                    m_rateTableToCompare = null;
                }
            }

            // Wipe out rows and rate table view models
            CleanUpRows();

            // Make sure node and node children are not null
            if (Node != null && Node.Setup != null)
            {
                // Create collection of rows
                Collection<ChannelRatesRowViewModel> rows = new Collection<ChannelRatesRowViewModel>();

                // Add all of the resolvable channel keys to the collection
                List<Channels.ChannelKey> channels = new List<Channels.ChannelKey>();
                foreach (var resolvableChannelKey in Node.Setup.GetResolvableResourceKeys<ChannelKey>())
                {
                    rows.Add(new ChannelRatesRowViewModel(resolvableChannelKey, Node, true));
                    channels.Add(resolvableChannelKey);
                }

                // Sort the channels.
                channels.Sort(Setups.ResourceKeyComparer<ChannelKey>.Default);

                // Iterate over the rate tables in the setup...
                DrawingBrush cacheBrush;
                RateTableViewModel rateTableVM;
                foreach (var rateTable in Node.RateTables)
                {
                    // When a rate table type has no registered icon, TryGetValue leaves the brush
                    // null and the view model is created without one.
                    s_nodeTypeBrushCache.TryGetValue(rateTable.GetType(), out cacheBrush);
                    rateTableVM = new RateTableViewModel(rateTable, cacheBrush);
                    m_rateTables.Add(rateTableVM);

                    // Iterate over the rate entries for a given rate table...
                    foreach (var entry in rateTable.RateEntries)
                    {
                        // Is the channel in the rate table in the current collection of channels?
                        // If not, then add it to rows AND the channel keys.  Done to show
                        // hidden rates
                        var index = channels.BinarySearch(entry.Channel, Setups.ResourceKeyComparer<ChannelKey>.Default);
                        if (index < 0)
                        {
                            // Channels that appear only in a rate table and do not resolve in the
                            // setup still get a row, marked as not in the setup, so rates on
                            // hidden or missing channels remain visible and editable.
                            rows.Add(new ChannelRatesRowViewModel(entry.Channel, Node, false));
                            // BinarySearch returns the bitwise complement of the insertion point
                            // when the key is absent, so ~index keeps the channel list sorted for
                            // later searches. For example, a result of -3 means the channel
                            // belongs at index 2.
                            channels.Insert(~index, entry.Channel);
                        }
                    }

                    rateTableVM.RateEntriesChanged += rateTableVM_RateEntriesChanged;
                }

                // Check to see if the protection codes in the setupshows all content
                var m_protectionCode = Node.Setup.ResolveResource<ProtectionCode>(ProtectionCode.ChannelProtectionKey);
                // Protected channels are shown only when the setup defines a channel protection
                // code and the current metadata context allows that code. A missing code hides
                // them.
                m_showProtectedChannels = m_protectionCode != null && Metadata.MetadataContext.Current.ShowProtectedContent(m_protectionCode.Code);

                // Set rows to the collection created.  This generates a rebuild of the UI
                m_rows = new ListCollectionView(rows);
                // The filter and the custom sort read live state such as the flags, the name
                // filter and the comparer settings, so changes to those only take effect after a
                // Refresh, which MarkDirty schedules.
                m_rows.Filter = item => DoesChannelPassFilter(item);
                m_rows.CustomSort = m_rowComparer;
                m_rows.Refresh();

                // Raise property changed so UI updates...
                OnRowsChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        ///     Navigates to the specified resource in the setup.
        /// </summary>
        /// <param name="key">A <see cref="ResourceKey"/> for the <see cref="SetupElement"/> to navigate to.</param>
        public void NavigateTo(ResourceKey key)
        {
            // Make sure node and node children are not null
            if (Node != null && Node.Setup != null)
            {
                var element = Node.Setup.ResolveResource(key);
                if (element != null)
                {
                    m_navigator.NavigateTo(element);
                }
            }
        }

        /// <summary>
        ///     Clean up [rows/channels]
        /// </summary>
        private void CleanUpRows()
        {
            // Remove all children...
            foreach (var rateTableVM in m_rateTables)
            {
                rateTableVM.RateEntriesChanged -= rateTableVM_RateEntriesChanged;
            }

            m_rateTables.Clear();

            // Dispose of rows
            if (m_rows != null)
            {
                foreach (ChannelRatesRowViewModel row in m_rows.SourceCollection)
                {
                    row.Dispose();
                }

                m_rows = null;
            }
        }

        /// <summary>
        ///     A handler for <see cref="RateTableViewModel.RateEntriesChanged"/> that will make the view model as
        ///     needing a refresh.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void rateTableVM_RateEntriesChanged(object sender, EventArgs e)
        {
            MarkDirty();
        }

        /// <summary>
        ///     A handler for <see cref="NameFilter.FilterChanged"/> that will make the view model as 
        ///     needing a refresh.
        /// </summary>
        /// <param name="sender">The name filter object</param>
        /// <param name="e">Event arguments</param>
        private void Filter_FilterChanged(object sender, EventArgs e)
        {
            MarkDirty();
        }


        /// <summary>
        ///     Determine whether a <see cref="ChannelKey"/> should be shown in the UI based on the current
        ///     <see cref="Filter"/>, the protection of the channel and the unused / diagnostic channel flags.
        /// </summary>
        /// <param name="item">The node in the model (collection) to evaluate</param>
        /// <returns>true if the <paramref name="item"/> should be shown, false otherwise.</returns>
        private bool DoesChannelPassFilter(object item)
        {
            var show = false;
            var row = item as ChannelRatesRowViewModel;
            if (row != null
                && row.Channel != null 
                && String.IsNullOrEmpty(row.Channel.Name) == false
                && Filter.IsMatch(row.Channel.Name))
            {
                show = true;

                IEnumerable<Resource> allChannels = null;
                if (!m_showProtectedChannels)
                {
                    // This path runs only when protected channels are hidden. A row is hidden if
                    // any resource matching the key is protected; the result is kept in
                    // allChannels so the diagnostic check below can reuse it.
                    allChannels = Node.Setup.GetAllResourcesMatchingKey(row.Channel);
                    show = allChannels.Any(resource => resource.IsProtected) == false;
                }

                // Only channels without a rate in any table count as unused. Channels that have a
                // rate are shown whatever the unused and diagnostic flags say.
                if (show != false && row.ChannelHasRateInAtLeastOneTable == false)
                {
                    if(ShowUnusedChannels == true)
                    {
                        if (ShowDiagnosticChannels == false)
                        {
                            if (allChannels == null)
                            {
                                allChannels = Node.Setup.GetAllResourcesMatchingKey(row.Channel);
                            }

                            // An unused channel stays visible only if at least one matching
                            // resource is not diagnostic. If no resource matches at all, Any
                            // returns false and the row is hidden.
                            show = allChannels.Any(resource => resource.IsDiagnostic == false);
                        }
                    }
                    else
                    {
                        show = false;
                    }
                }
            }

            return show;
        }
          
        /// <summary>
        ///     Mark this node's row collection as needing a refresh.
        /// </summary>
        private void MarkDirty()
        {
            m_needsRefresh = true;
            TryRefresh();
        }

        /// <summary>
        ///     Try to refresh this instance's node
        /// </summary>
        public void TryRefresh()
        {
            if (m_needsRefresh)
            {
                if (m_rows != null)
                {
                    // The refresh is queued on the dispatcher rather than run inline. This keeps
                    // several changes made in one pass from each forcing a rebuild, and keeps the
                    // refresh from running during a grid edit.
                    m_rows.Dispatcher.InvokeAsync(() =>
                    {
                        // Rows may have been cleared by a rebuild or by Dispose before the queued
                        // action runs, so the collection is checked again here.
                        if (m_rows != null)
                        {
                            // A ListCollectionView throws if Refresh is called while an item is
                            // being edited, so any pending edit is committed first.
                            if (m_rows.IsEditingItem)
                            {
                                m_rows.CommitEdit();
                            }

                            m_rows.Refresh();
                        }

                        this.m_needsRefresh = false;
                    });
                }
                else
                {
                    // With no rows there is nothing to refresh, so the flag is cleared at once and
                    // the next MarkDirty can schedule work again.
                    m_needsRefresh = false;
                }
            }
        }

        /// <summary>
        ///     Return a dictionary of <see cref="DrawingBrush"/> values to <see cref="RateTable"/>
        ///     <see cref="Type"/> values.
        /// </summary>
        /// <returns>A <see cref="Dictionary"/> of Types to <see cref="System.Windows.Media.DrawingBrush"/> values.</returns>
        private static Dictionary<Type, DrawingBrush> CreateNodeTypeBrushCache()
        {
            // Create a dictionary
            var dictionary = new Dictionary<Type, DrawingBrush>();

            // Load all the registered assemblies...
            var assemblies = Metadata.MetadataContext.Current.GetAssemblyAttributes(typeof(RegisterAppBarIconLocationAttribute));
            foreach (var assembly in assemblies)
            {
                // The register attribute applies to RateTables
                RegisterAppBarIconLocationAttribute attrib = (RegisterAppBarIconLocationAttribute)assembly.Attribute;
                // Only attributes whose model type derives from RateTable are cached; icons
                // registered for other model types are ignored.
                if (attrib != null && attrib.ModelType.IsSubclassOf(typeof(RateTable)))
                {
                    // Load the resource dictionary in the variable noted by the attribute for the assembly which
                    // uses the attribute
                    Uri location = new Uri(
                        string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "/{0};Component/{1}",
                            assembly.Assembly.GetName().Name,
                            attrib.IconLocation
                            ), UriKind.Relative);

                    // Save the icon name
                    string iconName = (attrib.IconName ?? string.Empty).Trim();

                    DrawingBrush drawingBrush;
                    if (!string.IsNullOrEmpty(iconName))
                    {
                        ResourceDictionary accessorBlockResourceDictionary = new ResourceDictionary();
                        accessorBlockResourceDictionary.Source = location;

                        // Extract the drawing brush
                        object value = accessorBlockResourceDictionary[iconName];
                        // A missing key in the resource dictionary gives an empty brush instead of
                        // failing; a value of another type would throw on the cast.
                        drawingBrush = value == null ? new DrawingBrush() : (DrawingBrush)value;
                    }
                    else
                    {
                        // Load the drawing brush directly from the location
                        drawingBrush = (DrawingBrush)Application.LoadComponent(location);
                    }

                    // Save the drawing brush by rate table type
                    dictionary.Add(attrib.ModelType, drawingBrush);
                }
            }

            return dictionary;
        }

        /// <summary>
        ///     Gets the view model for the given state.  This view model is always returned.
        /// </summary>
        /// <param name="state">The state to restore.</param>
        /// <returns>This instance.</returns>
        public object GetViewModelForState(object state)
        {
            return this;
        }

        /// <summary>
        ///     Gets the view model and label for a sub element of the node.  This view model
        ///     and the node's name are always returned.
        /// </summary>
        /// <param name="element">The sub element.</param>
        /// <param name="viewModel">Receives this instance.</param>
        /// <param name="label">Receives the name of the <see cref="Node"/>.</param>
        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label)
        {
            viewModel = this;
            label = Node.Name;
        }

        /// <summary>
        ///     A helper class used to compare <see cref="ChannelRatesRowViewModel"/> objects and
        ///     sort then in the preferred way.
        /// </summary>
        private sealed class RowComparer : IComparer
        {
            /// <summary>
            ///     Creats an instance of the <see cref="RowComparer"/> class.
            /// </summary>
            public RowComparer()
            {
                SortDirection = ListSortDirection.Descending;
            }
        
            /// <summary>
            ///     Compare two <paramref name="x"/> and <paramref name="y"/> to determine where each falls in the sort order.
            /// </summary>
            /// <param name="x">
            ///     The first row to compare
            /// </param>
            /// <param name="y">
            ///   The second row to compare
            /// </param>
            /// <returns>
            ///     A value less than zero indicates that <paramref name="x"/> comes before <paramref name="y"/>, 
            ///     a vlaue of zero indicates that <paramref name="x"/> and <paramref name="y"/> are equal (for sorting purposes), 
            ///     and a value greater than zero indicates that <paramref name="x"/> comes after <paramref name="y"/>.
            /// </returns>
            public int Compare(object x, object y)
            {
                int compareValue;
                var rowA = (ChannelRatesRowViewModel)x;
                var rowB = (ChannelRatesRowViewModel)y;

                if (ComparingRates)
                {
                    // must sort rates...
                    var valueA = rowA.GetRate(RateTableToCompare);
                    var valueB = rowB.GetRate(RateTableToCompare);

                    // The default order is descending, and for Ascending the result is negated, so
                    // under the default the row with the lower rate sorts first. Names break ties
                    // in natural order and are not affected by the direction.
                    compareValue = Comparer<int>.Default.Compare(valueA, valueB);
                    if (SortDirection == ListSortDirection.Ascending)
                    {
                        compareValue *= -1;
                    }

                    // break ties with names...
                    if(compareValue == 0)
                    {
                      // The tie-break by name ignores SortDirection, so rows with equal rates
                      // always keep the same relative order.
                      compareValue = NaturalStringComparer.Instance.Compare(rowA.Channel.Name, rowB.Channel.Name);
                    }
                }
                else
                {
                    // sort name ...
                    compareValue = NaturalStringComparer.Instance.Compare(rowA.Channel.Name, rowB.Channel.Name);
                    if (SortDirection == ListSortDirection.Ascending)
                    {
                        compareValue *= -1;
                    }
                }

                return compareValue;
            }

            /// <summary>
            ///     Gets or sets a flag that determines if this instance is comparing rates.
            /// </summary>
            public bool ComparingRates { get; set; }

            /// <summary>
            ///     Gets or sets the index in a collection of <see cref="RateTable"/> that is to be compared.
            /// </summary>
            public int RateTableToCompare { get; set; }

            /// <summary>
            ///     Gets or sets the sort direction that should be used when sorting.
            /// </summary>
            public ListSortDirection SortDirection { get; set; }
        }
    }

    /// <summary>
    ///     A view model for the rates of a single <see cref="ChannelKey"/> across the rate tables of a node.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class ChannelRatesRowViewModel : DisposableNotifyPropertyChangedBase
    {
        /// <summary>
        ///     Event Args for Items. Applies to "Item[]" fields.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_itemPropertyChangedEventArgs = new PropertyChangedEventArgs("Item[]");

        /// <summary>
        ///     Node that contains this VM
        /// </summary>
        private readonly ChannelRatesNode m_node;

        /// <summary>
        ///    Bool that indicates whether or not the channel is in the setup
        /// </summary>
        private readonly bool m_isInSetup;

        /// <summary>
        ///     Create a new instance of a <see cref="ChannelRatesRowViewModel"/> class.
        /// </summary>
        /// <param name="channel">
        ///     The <see cref="ChannelKey"/> that will be used by this instance.
        ///     Must not be null.
        /// </param>
        /// <param name="node">
        ///     The <see cref="ChannelRatesNode"/> that contains the <see cref="RateTables"/>
        ///     to evaluate in a row.  Must not be null.
        /// </param>
        /// <param name="isInSetup">
        ///     A flag indicating whether or not to use the channel key to resolve a channel.
        /// </param>
        internal ChannelRatesRowViewModel(ChannelKey channel, ChannelRatesNode node, bool isInSetup)
        {
            Channel = channel;
            m_node = node;
            m_isInSetup = isInSetup;

            if (m_isInSetup == true)
            {
                var resolvedChannel = m_node.Setup.ResolveResource<Channel>(channel);
                if (resolvedChannel != null)
                {
                    IsProtected = resolvedChannel.IsProtected;
                }
            }

            foreach (var table in m_node.RateTables)
            {
                // Register the notification collection
                table.RateEntries.CollectionChanged += RateEntries_CollectionChanged;

                // Register to rate changed
                RateEntry entry;
                if (table.RateEntries.TryGetRateEntry(Channel, out entry) == true)
                {
                    // A RateChanged handler is attached only when an entry for this channel
                    // already exists; entries added later are picked up by the collection change
                    // handler.
                    entry.RateChanged += entry_RateChanged;
                }
            }
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing == true && m_node != null && m_node.RateTables != null)
            {
                foreach (var table in m_node.RateTables)
                {
                    // Unregister the notification collection
                    table.RateEntries.CollectionChanged -= RateEntries_CollectionChanged;

                    // Unregister to rate changed
                    RateEntry entry;
                    if (table.RateEntries.TryGetRateEntry(Channel, out entry) == true)
                    {
                        entry.RateChanged -= entry_RateChanged;
                    }
                }
            }
        }

        /// <summary>
        ///     Handle collection changed
        /// </summary>
        /// <param name="sender">The <see cref="RateEntryCollection"/> in question/></param>
        /// <param name="e">EventArgs</param>
        private void RateEntries_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Un-Hook old entries that represent this channel
            // NOTE: This should never happen in the current code base because they are
            //       only added to one collection.
            if (e.OldItems != null)
            {
                foreach (RateEntry entry in e.OldItems)
                {
                    if (ResourceKeyComparer<ChannelKey>.Default.Equals(entry.Channel, this.Channel))
                    {
                        entry.RateChanged -= entry_RateChanged;
                    }
                }
            }

            // Hook in new ones no mater the key
            if (e.NewItems != null)
            {
                foreach (RateEntry entry in e.NewItems)
                {
                    // New entries are hooked whatever channel they belong to, so this row also
                    // receives RateChanged for other channels' entries and raises its indexer
                    // change more often than needed.
                    entry.RateChanged += entry_RateChanged;
                }
            }

            OnPropertyChanged(s_itemPropertyChangedEventArgs);
        }


        /// <summary>
        ///     Gets the <see cref="ChannelKey"/> that this instance represents.  This field cannot have a null value.
        /// </summary>
        public ChannelKey Channel { get; private set; }

        /// <summary>
        ///     Get or Set the <see cref="RateViewModel"/> at the given index.  For example the value at index 
        ///     zero is the rate of this channel in the first <see cref="RateTable"/> of the node, the 
        ///     value at index one is the rate in the second <see cref="RateTable"/> and so on.
        /// </summary>
        /// <param name="index">
        ///     An index that is greater than or equal to zero.
        /// </param>
        /// <value>
        ///     An instance of the <see cref="RateViewModel"/> class.  This value cannot be null.
        /// </value>
        /// <returns>
        ///     An instance of the <see cref="RateViewModel"/> class.  
        /// </returns>
        public RateViewModel this[int index]
        {
            get
            {
                RateEntry entry;
                if (!TryGetRateEntry(index, out entry))
                {
                    return RateViewModel.Off;
                }

                // A table that has no entry for this channel reads as Off rather than as zero.
                return RatesText.ConvertRateToRateViewModel(entry.Rate);
            }

            set
            {
                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }

                // ElementAt throws for an index beyond the number of tables, whereas the getter
                // returns Off for such an index.
                var rateTableToModify = m_node.RateTables.ElementAt(index);
                // Edits to a table that cannot be edited are dropped silently and raise no change
                // notification.
                if (rateTableToModify.IsEditable == true)
                {
                    bool doPropertyChanged = false;

                    RateEntry entry;
                    bool found = TryGetRateEntry(index, out entry);

                    var rate = value.Rate;
                    // A null rate means Off, which removes the entry. Removing an entry that does
                    // not exist does nothing.
                    if (rate == null)
                    {
                        // remove
                        if (found == true)
                        {
                            // ...remove
                            rateTableToModify.RateEntries.Remove(entry);
                            doPropertyChanged = true;
                        }
                    }
                    else
                    {
                        // enforce maximum high speed rate...
                        var clampedRate = rate.Value;
                        // The rate is clamped to the table maximum and then to the channel
                        // maximum, so the stored value is the lower of the two caps. For example,
                        // a requested 5000 with a table maximum of 2000 and a channel maximum of
                        // 1000 is stored as 1000.
                        clampedRate = Math.Min(clampedRate, rateTableToModify.MaximumRate);

                        // ensure rate is <= maximum high speed rate
                        var channel = rateTableToModify.Setup.ResolveResource(Channel) as Channel;
                        if (channel != null)
                        {
                            clampedRate = Math.Min(clampedRate, channel.MaximumHighSpeedRate);
                        }

                        // add...
                        if (found == true)
                        {
                            // replace...
                            entry.Rate = clampedRate;
                        }
                        else
                        {
                            // add...
                            rateTableToModify.RateEntries.Add(this.Channel, clampedRate);

                        }

                        doPropertyChanged = true;
                    }

                    if (doPropertyChanged == true)
                    {
                        OnPropertyChanged(s_itemPropertyChangedEventArgs);
                    }
                }
            }
        }

        /// <summary>
        ///     Gets the rate of this channel in the <see cref="RateTable"/> at the given
        ///     index, or zero if the table has no entry for the channel.
        /// </summary>
        /// <param name="index">
        ///     An index that is greater than or equal to zero.
        /// </param>
        /// <returns>
        ///     An instance of the <see cref="System.Int32"/> class.  
        /// </returns>
        public int GetRate(int index)
        {
            RateEntry entry;
            var found = TryGetRateEntry(index, out entry);
            if (!found)
            {
                // A missing entry is returned as 0, so when sorting by rate, channels without a
                // rate sort as if their rate were zero.
                return 0;
            }

            return entry.Rate;
        }



        /// <summary>
        ///     Gets a <see cref="RateEntry"/> at the <paramref name="index"/>.
        /// </summary>
        /// <param name="index">The index of the desired rate entry</param>
        /// <param name="entry">Receives the value of the entry</param>
        /// <returns>true if an entry was found at the specified <paramref name="index"/>, false otherwise.</returns>
        private bool TryGetRateEntry(int index, out RateEntry entry)
        {
            bool found = false;

            // Count walks the enumerable on each call. A negative index is not caught here, and
            // ElementAt will throw on it.
            if (m_node.RateTables.Count() > index)
            {
                // Get the appropriate table
                var table = m_node.RateTables.ElementAt(index);
                found = table.RateEntries.TryGetRateEntry(Channel, out entry);
            }
            else
            {
                entry = null;
            }

            return found;
        }

        /// <summary>
        ///     Gets the maximum rate for the channel represented in this row.
        /// </summary>
        public int MaximumRate
        {
            get
            {
                // A channel that does not resolve has no channel cap, so the only limit that
                // applies to it is the table's.
                var retVal = Int32.MaxValue;
                var channel = m_node.Setup.ResolveResource(Channel) as Channel;
                if (channel != null)
                {
                    retVal = channel.MaximumHighSpeedRate;
                }

                return retVal;
            }
        }

        /// <summary>
        ///     Gets a value indicating if the <see cref="Channel"/> is present in at least one <see cref="RateTable"/>.
        /// </summary>
        public bool ChannelHasRateInAtLeastOneTable
        {
            get
            {
                var retVal = false;

                var defaultChannelKeyComparer = ResourceKeyComparer<ChannelKey>.Default;
                foreach(var table in m_node.RateTables)
                {
                    var entries = table.RateEntries;
                    // Membership uses the same key comparer that is used for sorting, so equality
                    // here means the comparer returns zero, not reference identity.
                    if(entries.FirstOrDefault(rateEntry => defaultChannelKeyComparer.Compare(rateEntry.Channel, Channel) == 0) != null)
                    {
                        retVal = true;
                        break;
                    }
                }

                return retVal;
            }
        }

        /// <summary>
        ///     Handle Rate Entry Changed
        /// </summary>
        /// <param name="sender">Sender rate entry</param>
        /// <param name="e">Event Args</param>
        private void entry_RateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_itemPropertyChangedEventArgs);
        }

        /// <summary>
        ///     Gets a value that indicates whether the channel is included in the setup.
        /// </summary>
        public bool IsChannelInSetup
        {
            get
            {
                return m_isInSetup;
            }
        }

        /// <summary>
        ///     Gets or sets a flag which indicates if the channel is protected.
        /// </summary>
        public bool IsProtected { get; private set; }
    }
#pragma warning restore 618

}
