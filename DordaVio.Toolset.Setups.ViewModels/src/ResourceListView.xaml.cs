using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DordaVio;
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.ViewModels;
using System.Windows.Data;
using DordaVio.Toolset.Metadata;
using System.Windows.Input;

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Interaction logic for ResourceListView.xaml
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public partial class ResourceListView : UserControl, INotifyPropertyChanged, IDisposable
    {
        #region Constructor
#pragma warning disable 1591
        public ResourceListView()
        {
            InitializeComponent();
            // m_filter is readonly and lives as long as this control, so this subscription never
            // needs detaching.
            m_filter.FilterChanged += new EventHandler( m_filter_FilterChanged );
            //
            // We need to monitor for diagnostic option changes.
            // The user interface should update immediately when one of them changes.
            //
            m_diagnosticOptionsProxy = new DiagnosticsOptionsProxy( MetadataContext.Current.DiagnosticOptions,
                () =>
                {
                    // Runs whenever the diagnostic options change, so the list is re-filtered
                    // immediately. It is released in Dispose.
                    UpdateShowDiagnosticResources();
                }, null );

            // Setting the context on the inner grid, not on the control itself, lets the parent's
            // bindings on this control's properties keep resolving against the parent's own
            // context.
            m_root.DataContext = this;
        }
#pragma warning restore 1591
        #endregion
        //##########################################################################82
        #region Dispose
        /// <summary>
        /// Dispose of the object
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        private void Dispose( bool disposing )
        {
            if ( disposing )
            {
                if ( m_diagnosticOptionsProxy != null )
                {
                    m_diagnosticOptionsProxy.Dispose();
                    // Cleared so that a second Dispose call does nothing.
                    m_diagnosticOptionsProxy = null;
                }
            }
        }
        #endregion
        //##########################################################################82
        #region ResourceKeyType
        /// <summary>
        /// The Type of resource key to display
        /// </summary>
        public Type ResourceKeyType
        {
            get
            {
                return (Type)GetValue( ResourceKeyTypeProperty );
            }
            set
            {
                SetValue( ResourceKeyTypeProperty, value );
            }
        }

        /// <summary>
        /// Dependency property for ResourceKeyType
        /// </summary>
        public static readonly DependencyProperty ResourceKeyTypeProperty = DependencyProperty.Register( "ResourceKeyType",
            typeof( Type ),
            typeof( ResourceListView ),
            new PropertyMetadata( null,
                new PropertyChangedCallback( OnResourceKeyTypeChanged ) ) );

        private static void OnResourceKeyTypeChanged( DependencyObject d,
            DependencyPropertyChangedEventArgs e )
        {
            ResourceListView resourceListView = d as ResourceListView;
            resourceListView.OnResourceKeyTypeChanged();
        }

        private void OnResourceKeyTypeChanged()
        {
            // ShowDiagnosticResourcesVisibility depends only on ResourceKeyType, so its change is
            // announced here. UpdateNames then recomputes ShowDiagnosticResources from the new
            // visibility.
            OnPropertyChanged( s_showDiagnosticResourcesVisibilityChangedEventArgs );
            UpdateNames();
        }

        #endregion
        //##########################################################################82
        #region Setup
        /// <summary>
        /// The Setup object
        /// </summary>
        public Setup Setup
        {
            get
            {
                return (Setup)GetValue( SetupProperty );
            }
            set
            {
                SetValue( SetupProperty, value );
            }
        }

        /// <summary>
        /// Dependency property for Setup
        /// </summary>
        public static readonly DependencyProperty SetupProperty = DependencyProperty.Register( "Setup",
            typeof( Setup ),
            typeof( ResourceListView ),
            new PropertyMetadata( null,
                new PropertyChangedCallback( OnSetupChanged ) ) );

        private static void OnSetupChanged( DependencyObject d,
            DependencyPropertyChangedEventArgs e )
        {
            ResourceListView resourceListView = d as ResourceListView;
            resourceListView.OnSetupChanged();
        }

        private void OnSetupChanged()
        {
            //
            // We need to check for protected content. The protection code determines what content will be displayed.
            //
            if ( Setup != null )
            {
                ProtectionCode protectionCode = Setup.ResolveResource<ProtectionCode>( ProtectionCode.ChannelProtectionKey );
                // When there is no protection code, protected content is hidden. This is set
                // before UpdateNames so the new view filters with it. A null Setup leaves the
                // previous value in place.
                m_showProtectedContent = protectionCode == null ? false : MetadataContext.Current.ShowProtectedContent( protectionCode.Code );
            }

            UpdateNames();
        }
        #endregion
        //##########################################################################82
        #region Filter
        private readonly NameFilter m_filter = new NameFilter();

        /// <summary>
        /// Get the NameFilter object
        /// </summary>
        public NameFilter Filter
        {
            get { return m_filter; }
        }
        #endregion
        //##########################################################################82
        #region ResourceFilter
        /// <summary>
        /// Get/set the ResourceFilter
        /// </summary>
        public ResourceFilter ResourceFilter
        {
            get
            {
                return (ResourceFilter)GetValue( ResourceFilterProperty );
            }
            set
            {
                SetValue( ResourceFilterProperty, value );
            }
        }

        /// <summary>
        /// Dependency property for ResourceFilter
        /// </summary>
        public static readonly DependencyProperty ResourceFilterProperty = DependencyProperty.Register( "ResourceFilter",
            typeof( ResourceFilter ),
            typeof( ResourceListView ),
            new PropertyMetadata( null,
                new PropertyChangedCallback( OnResourceFilterChanged ) ) );

        private static void OnResourceFilterChanged( DependencyObject d,
            DependencyPropertyChangedEventArgs e )
        {
            ResourceListView resourceListView = d as ResourceListView;
            resourceListView.OnResourceFilterChanged();
        }

        private void OnResourceFilterChanged()
        {
            if ( m_namesView != null )
            {
                m_namesView.Refresh();
            }

            // ShowAllVisibility depends on ResourceFilter, so it has to be re-announced with each
            // change, not only refreshed.
            OnPropertyChanged( s_showAllVisibilityChangedEventArgs );
        }
        #endregion
        //##########################################################################82
        #region AddSelectedResourceCommand
        /// <summary>
        /// Get/set the AddSelectedResourceCommand
        /// </summary>
        public ParameterCommand<string> AddSelectedResourceCommand
        {
            get
            {
                return (ParameterCommand<string>)GetValue( AddSelectedResourceCommandProperty );
            }
            set
            {
                SetValue( AddSelectedResourceCommandProperty, value );
            }
        }

        /// <summary>
        /// Dependency property for AddSelectedResourceCommand
        /// </summary>
        public static readonly DependencyProperty AddSelectedResourceCommandProperty = DependencyProperty.Register( "AddSelectedResourceCommand",
            typeof( ParameterCommand<string> ),
            typeof( ResourceListView ),
            new PropertyMetadata( null,
                new PropertyChangedCallback( OnAddSelectedResourceCommandChanged ) ) );

        private static void OnAddSelectedResourceCommandChanged( DependencyObject d,
            DependencyPropertyChangedEventArgs e )
        {
            ResourceListView resourceListView = d as ResourceListView;
            resourceListView.OnAddSelectedResourceCommandChanged();
        }

        private void OnAddSelectedResourceCommandChanged()
        {
            UpdateCanExecuteAddSelectedResourceCommand();
        }
        #endregion
        //##########################################################################82
        #region Names
        private IEnumerable<ResourceKey> m_names;
        private ICollectionView m_namesView;

        /// <summary>
        /// Get the resource keys to display
        /// </summary>
        public IEnumerable<ResourceKey> Names
        {
            get
            {
                // Never null for bindings. Names is empty until Setup and ResourceKeyType are both
                // set.
                return m_names ?? Enumerable.Empty<ResourceKey>();
            }
        }

        private void m_filter_FilterChanged( object sender, EventArgs e )
        {
            if ( m_namesView != null )
            {
                m_namesView.Refresh();
            }
        }

        private void UpdateNames()
        {
            // Both values are needed. Until they are both set, Names stays empty and the view is
            // not created. If either later becomes null, the previous list and view are left as
            // they are.
            if ( Setup != null && ResourceKeyType != null )
            {
                //
                // Enumerate the resources
                //
                m_names = Setup.GetResolvableResourceKeys( ResourceKeyType )
                          .OrderBy( resourceKey => resourceKey.Name, NaturalStringComparer.Instance );
                //
                // Tell the world
                //
                OnPropertyChanged( s_namesChangedEventArgs );
                //
                // Create the view so that we can filter the data for display and get the current item
                //
                m_namesView = CollectionViewSource.GetDefaultView( Names );
                m_namesView.Filter = this.DoesNamePassFilter;
                m_namesView.CurrentChanged += new EventHandler( m_namesView_CurrentChanged );
                //
                // Update the diagnostics flag based on the new resource type
                //
                UpdateShowDiagnosticResources();
                UpdateCanExecuteAddSelectedResourceCommand();
            }
        }

        private void m_namesView_CurrentChanged( object sender, EventArgs e )
        {
            UpdateCanExecuteAddSelectedResourceCommand();
        }

        private void UpdateCanExecuteAddSelectedResourceCommand()
        {
            if ( AddSelectedResourceCommand != null )
            {
                // The command stays disabled until the view exists and something is current.
                // IsSynchronizedWithCurrentItem ties the list selection to CurrentItem.
                AddSelectedResourceCommand.IsExecuteDisabled = m_namesView == null || m_namesView.CurrentItem == null;
            }
        }

        private void DiagnosticOptions_ShowDiagnosticResourcesChanged( object sender,
            EventArgs e )
        {
            UpdateShowDiagnosticResources();
        }

        private void UpdateShowDiagnosticResources()
        {
            // Only channel keys follow the user's diagnostic option. For every other key type the
            // flag is forced to false, so keys whose resources are all diagnostic are always
            // hidden.
            if ( ShowDiagnosticResourcesVisibility == Visibility.Visible )
            {
                ShowDiagnosticResources = MetadataContext.Current.DiagnosticOptions.ShowDiagnosticResources;
            }
            else
            {
                ShowDiagnosticResources = false;
            }
        }

        /// <summary>
        /// Filter callback for the names view. It is installed only by UpdateNames, which requires
        /// a Setup. A key passes only if it has a non-empty name that matches the text filter and
        /// it survives the protection, diagnostic and read-only steps, in that order.
        /// </summary>
        private bool DoesNamePassFilter( object item )
        {
            bool passesFilter = false;

            ResourceKey resourceKey = item as ResourceKey;
            // Keys with a null or empty name never appear, whatever the filter text.
            if ( Setup != null && resourceKey != null && !String.IsNullOrEmpty( resourceKey.Name ) && Filter.IsMatch( resourceKey.Name ) )
            {
                passesFilter = true;
                // Kept so that GetAllResourcesMatchingKey runs at most once per item, whether one
                // or both of the protection and diagnostic steps need it.
                IEnumerable<Resource> resources = null;
                //
                // Filter out protected content.
                //
                if ( !m_showProtectedContent )
                {
                    //
                    // We need to filter out resources that will never be displayed. If any of the 
                    // items with the ResourceKey is protected, then we hide it
                    //
                    resources = Setup.GetAllResourcesMatchingKey( resourceKey );
                    // One protected resource is enough to hide the key. With three resources and
                    // one protected, the key is hidden. A key with no resources passes this step.
                    passesFilter = !resources.Any( resource => resource.IsProtected );
                }
                if ( passesFilter )
                {
                    //
                    // Filter out diagnostic content
                    //
                    if ( !ShowDiagnosticResources )
                    {
                        //
                        // We need to filter out resources that will never be displayed. If anyone of the 
                        // items with the ResourceKey isn't diagnostic, then we show it
                        //
                        if ( resources == null )
                        {
                            resources = Setup.GetAllResourcesMatchingKey( resourceKey );
                        }
                        // A key stays visible when at least one of its resources is not
                        // diagnostic. With two resources, one diagnostic and one not, the key is
                        // shown; if all are diagnostic it is hidden. A key with no resources at
                        // all is also hidden here, because Any returns false on an empty set.
                        passesFilter = resources.Any( resource => !resource.IsDiagnostic );
                    }
                    //
                    // Filter for read-only status
                    //
                    if ( passesFilter && ResourceFilter != null && !ShowAll )
                    {
                        passesFilter = ResourceFilter.PassesFilter( Setup, resourceKey );
                    }
                }
            }
            return passesFilter;
        }
        #endregion
        //##########################################################################82
        #region ShowDiagnosticResources
        private bool m_showDiagnosticResources = false;

        /// <summary>
        /// Get whether the user wants to show diagnostic resources
        /// </summary>
        public bool ShowDiagnosticResources
        {
            get
            {
                return m_showDiagnosticResources;
            }
            private set
            {
                // The comparison keeps repeated option notifications from raising events or
                // refreshing the view when nothing has changed.
                if ( m_showDiagnosticResources != value )
                {
                    m_showDiagnosticResources = value;
                    OnPropertyChanged( s_showDiagnosticResourcesChangedEventArgs );
                    //
                    // We need to refresh the data so that it will filter diagnostic content
                    // when it is most relevant.
                    //
                    if ( m_namesView != null )
                    {
                        //
                        // Refresh the data so that it is filtered appropriately
                        //
                        m_namesView.Refresh();
                    }
                }
            }
        }
        #endregion
        //##########################################################################82
        #region ShowDiagnosticResourcesVisibility
        /// <summary>
        /// Get the visibility for diagnostic resources
        /// </summary>
        public Visibility ShowDiagnosticResourcesVisibility
        {
            get
            {
                Visibility visibility = Visibility.Collapsed;
                if ( ResourceKeyType != null )
                {
                    // This is an exact Type comparison, so types derived from ChannelKey get the
                    // collapsed visibility.
                    if ( ResourceKeyType == typeof( ChannelKey ) )
                    {
                        //
                        // We only show diagnostic content for channels
                        //
                        visibility = Visibility.Visible;
                    }
                }
                return visibility;
            }
        }
        #endregion
        //##########################################################################82
        #region ShowAll
        /// <summary>
        /// Get/set whether to show all possible selections, even though they may be read-only
        /// </summary>
        public bool ShowAll
        {
            get
            {
                return m_showAll;
            }
            set
            {
                // Refreshing re-runs DoesNamePassFilter, which reads ShowAll at the read-only
                // step.
                if ( m_showAll != value )
                {
                    m_showAll = value;
                    OnPropertyChanged( s_showAllChangedEventArgs );
                    //
                    // We need to update the filter of our child controls.
                    //
                    if ( m_namesView != null )
                    {
                        m_namesView.Refresh();
                    }
                }
            }
        }

        //
        // Stored in local field so that we can easily filter our resources that
        // the DordaVio.Toolset.Setups.Core knows nothing about.
        //
        private bool m_showAll;
        //
        // Stored in local field so that we can easily filter our resources that
        // the DordaVio.Toolset.Setups.Core knows nothing about.
        //
        private bool m_showProtectedContent;
        //
        // Monitors the diagnostic options for property changes so that we can
        // show diagnostic resources when appropriate.
        //
        private DiagnosticsOptionsProxy m_diagnosticOptionsProxy;
        #endregion
        #region ShowAllVisibility
        /// <summary>
        /// Get whether ShowAll support is visible.
        /// </summary>
        public Visibility ShowAllVisibility
        {
            get
            {
                // The check box is shown only when there is a ResourceFilter for ShowAll to
                // bypass.
                if ( ResourceFilter != null )
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        private static readonly PropertyChangedEventArgs s_showAllVisibilityChangedEventArgs = new PropertyChangedEventArgs( "ShowAllVisibility" );
        #endregion
        //##########################################################################82
        #region INotifyPropertyChanged members

        /// <summary>
        /// Raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raise the PropertyChanged event
        /// </summary>
        /// <param name="args">The event arguments</param>
        protected virtual void OnPropertyChanged( PropertyChangedEventArgs args )
        {
            var handler = PropertyChanged;
            if ( handler != null )
            {
                handler( this, args );
            }
        }

        /// <summary>
        /// Use this to cache the PropertyChangedEventArgs for Names
        /// </summary>
        private static readonly PropertyChangedEventArgs s_namesChangedEventArgs = new PropertyChangedEventArgs( "Names" );

        /// <summary>
        /// Use this to cache the PropertyChangedEventArgs for ShowAll
        /// </summary>
        private static readonly PropertyChangedEventArgs s_showAllChangedEventArgs = new PropertyChangedEventArgs( "ShowAll" );

        /// <summary>
        /// Use this to cache the PropertyChangedEventArgs for ShowDiagnosticResources
        /// </summary>
        private static readonly PropertyChangedEventArgs s_showDiagnosticResourcesChangedEventArgs = new PropertyChangedEventArgs( "ShowDiagnosticResources" );

        /// <summary>
        /// Use this to cache the PropertyChangedEventArgs for ShowDiagnosticResourcesVisibility
        /// </summary>
        private static readonly PropertyChangedEventArgs s_showDiagnosticResourcesVisibilityChangedEventArgs = new PropertyChangedEventArgs( "ShowDiagnosticResourcesVisibility" );
        #endregion
        //##########################################################################82
        #region ListBox event handlers
        private void FilteringListBox_MouseDoubleClick( object sender, System.Windows.Input.MouseButtonEventArgs e )
        {
            if ( AddSelectedResourceCommand != null && !AddSelectedResourceCommand.IsExecuteDisabled )
            {
                // IsExecuteDisabled is false only when the view and its current item are non-null,
                // as set in UpdateCanExecuteAddSelectedResourceCommand. This depends on that flag
                // being kept in step with the view.
                ResourceKey resourceKey = m_namesView.CurrentItem as ResourceKey;
                AddSelectedResourceCommand.Execute( resourceKey.Name );
            }
        }
        #endregion
    }
}
