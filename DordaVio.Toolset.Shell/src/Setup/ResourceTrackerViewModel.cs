using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Windows.Data;
#region Version 11 using statements

using DordaVio;
using DordaVio.Toolset.Metadata;
using Setups = DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Setups;
#endregion  //  Version 11 using statements

#region Version 12
//Toolset project
#endregion  //  Version 12

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// View model for the ResourceTracker portion of the UI.
    /// </summary>
    public class ResourceTrackerViewModel : DisposableNotifyPropertyChangedBase, ISideMenuItemViewModel
    {
        #region Fields

        /// <summary>
        /// The setup containing the resources.
        /// </summary>
        private Setups.Setup m_setup;

        /// <summary>
        /// The resource key types.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<Type> m_resourceKeyTypes = new System.Collections.ObjectModel.ObservableCollection<Type>();

        /// <summary>
        /// The resource key types view.
        /// </summary>
        private readonly ListCollectionView m_resourceKeyTypesView;

        /// <summary>
        /// The selected resource key type.
        /// </summary>
        private Type m_selectedResourceKeyType;

        /// <summary>
        /// The <see cref="PropertyChangedEventArgs"/> for the <see cref="SelectedResourceKeyType"/> property
        /// </summary>
        private static readonly PropertyChangedEventArgs s_selectedResourceKeyTypeChangedArgs =
            new PropertyChangedEventArgs("SelectedResourceKeyType");


        /// <summary>
        /// The resources of a specific type displayed in this view.  This list will only include resources which can be displayed (e.g. if the customer
        /// specific resources aren't accessible by an AP).
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ResourceTrackerResourceViewModel> m_resources = new System.Collections.ObjectModel.ObservableCollection<ResourceTrackerResourceViewModel>();

        /// <summary>
        /// The resource view.
        /// </summary>
        private readonly ListCollectionView m_resourcesView;

        /// <summary>
        /// The selected resource.
        /// </summary>
        private ResourceTrackerResourceViewModel m_selectedResource;

        /// <summary>
        /// The <see cref="PropertyChangedEventArgs"/> for the <see cref="SelectedResource"/> property
        /// </summary>
        private static readonly PropertyChangedEventArgs s_selectedResourceChangedArgs =
            new PropertyChangedEventArgs("SelectedResource");

        /// <summary>
        /// The resource consumers
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ResourceTrackerConsumerViewModel> m_consumers = new System.Collections.ObjectModel.ObservableCollection<ResourceTrackerConsumerViewModel>();

        /// <summary>
        /// The consumers view.
        /// </summary>
        private readonly ListCollectionView m_consumersView;

        /// <summary>
        /// Whether protected content should be displayed
        /// </summary>
        private bool m_showProtectedContent;

        /// <summary>
        /// Whether diagnostic resources should be displayed.  If null, then the value is taken from the
        /// diagnostic options.
        /// </summary>
        private bool? m_showDiagnosticResources;

        /// <summary>
        /// Whether diagnostic resources are displayed globally, as cached from the diagnostic options.  When null, the value
        /// has not been read yet.
        /// </summary>
        private bool? m_globalShowDiagnosticResources;

        /// <summary>
        /// The proxy to attach to the diagnostic options to listen for changes of the options' values
        /// without allowing that hook to prevent the garbage collection of this object.
        /// </summary>
        private readonly DiagnosticsOptionsEventProxy m_diagnosticsOptionsEventProxy;

        /// <summary>
        /// The <see cref="PropertyChangedEventArgs"/> for the <see cref="ShowDiagnosticResources"/> property
        /// </summary>
        private static readonly PropertyChangedEventArgs s_showDiagnosticResourcesChangedEventArgs =
            new PropertyChangedEventArgs("ShowDiagnosticResources");

        /// <summary>
        /// The title of the data view.
        /// </summary>
        private string m_title;

        /// <summary>
        /// The <see cref="PropertyChangedEventArgs"/> for the <see cref="Title"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_titleChangedEventArgs =
            new PropertyChangedEventArgs("Title");

        /// <summary>
        /// The <see cref="PropertyChangedEventArgs"/> for the <see cref="Name"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_nameChangedEventArgs =
            new PropertyChangedEventArgs("Name");
        #endregion

        /// <summary>
        /// The default resource key type name.
        /// </summary>
        private const string s_defaultResourceKeyType = "ChannelKey";

        /// <summary>
        /// The display name used for resources whose <see cref="Type"/> has not been loaded.
        /// </summary>
        private const string s_unknownResourceKeyTypeDisplayName = "<Unknown>";

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceTrackerViewModel"/> class.
        /// </summary>
        /// <param name="setup">The setup.</param>
        public ResourceTrackerViewModel(Setups.Setup setup)
        {
            // validate parameters
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            // store references
            m_setup = setup;

            m_setup.ResourcesChanged += new EventHandler<ResourcesChangedEventArgs>(m_setup_ResourcesChanged);
            m_setup.ResourceConsumersChanged += new EventHandler<ResourceConsumersChangedEventArgs>(m_setup_ResourceConsumersChanged);


            // create resource filters
            ResourceKeyFilter = new NameFilter();
            ResourceKeyFilter.FilterChanged +=
                new EventHandler(ResourceKeyFilter_FilterChanged);

            ConsumerFilter = new NameFilter();
            ConsumerFilter.FilterChanged +=
                new EventHandler(ConsumerFilter_FilterChanged);


            // create views for resource key types, resources and consumers
            m_resourceKeyTypesView = (ListCollectionView)
                CollectionViewSource.GetDefaultView(m_resourceKeyTypes);
            // Key types are sorted by display name through a custom comparer rather than by type
            // name.
            m_resourceKeyTypesView.CustomSort = new ResourceKeyTypeDisplayNameComparer();

            m_resourcesView = (ListCollectionView)CollectionViewSource.GetDefaultView(m_resources);
            m_resourcesView.Filter = DoesResourceNamePassFilter;
            m_resourcesView.SortDescriptions.Add(
                new SortDescription(@"Resource.Key.Name", ListSortDirection.Ascending));

            m_consumersView = (ListCollectionView)CollectionViewSource.GetDefaultView(m_consumers);
            m_consumersView.Filter = DoesConsumerNamePassFilter;
            m_consumersView.SortDescriptions.Add(
                new SortDescription(@"Name", ListSortDirection.Ascending));


            // create the command used to select resources and consumers in the other pane
            SelectConsumerInResourcesCommand = new ParameterCommand<Resource>(SelectConsumerInResources);

            // determine protected content display
            if (m_setup.HasProtectionCode)
            {
                // Protected content is shown only when the setup's protection code comes from the
                // license and matches it; a setup without a protection code leaves the flag false.
                m_showProtectedContent =
                    m_setup.HasProtectionCodeFromLicense && m_setup.ProtectionCodeMatchesLicense;
            }

            // create the diagnostics proxy
            m_diagnosticsOptionsEventProxy = new DiagnosticsOptionsEventProxy(OnShowDiagnosticResourcesChanged);

            // The loading title stays until the first resource list rebuild replaces it.
            this.Title = SetupResources.Title_ResourcesLoading;
        }
        #endregion

        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        /// <param name="disposing"><see langword="true"/> to release managed resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // unhook from the setup
                if (m_setup != null)
                {
                    m_setup.ResourcesChanged -= new EventHandler<ResourcesChangedEventArgs>(m_setup_ResourcesChanged);
                    m_setup.ResourceConsumersChanged -= new EventHandler<ResourceConsumersChangedEventArgs>(m_setup_ResourceConsumersChanged);
                    // Clearing the setup reference makes a later RefreshResources a no-op, such as
                    // one still queued by Initialize.
                    m_setup = null;
                }

                // dispose resources
                foreach (var d in m_resources)
                {
                    d.Dispose();
                }

                m_resources.Clear();

                // dispose consumers
                foreach (var c in m_consumers)
                {
                    c.Dispose();
                }

                m_consumers.Clear();

                // unhook filters
                ResourceKeyFilter.FilterChanged -= new EventHandler(ResourceKeyFilter_FilterChanged);
                ConsumerFilter.FilterChanged -= new EventHandler(ConsumerFilter_FilterChanged);

                // Disposing the proxy unhooks the options event and releases the lifetime sponsor,
                // so the options object no longer calls back into this view model.
                m_diagnosticsOptionsEventProxy.Dispose();
            }
        }

        #region Properties

        /// <summary>
        /// Gets the resource key types.
        /// </summary>
        /// <value>The resource key types.</value>
        public System.Collections.ObjectModel.ObservableCollection<Type> ResourceKeyTypes
        {
            get
            {
                return m_resourceKeyTypes;
            }
        }

        /// <summary>
        /// Gets or sets type of the selected resource key.
        /// </summary>
        /// <value>The type of the selected resource key.</value>
        public Type SelectedResourceKeyType
        {
            get
            {
                return m_selectedResourceKeyType;
            }
            set
            {
                // Setting the same type again does nothing; a new type clears the selected
                // resource before the list is rebuilt so consumers of the old selection are
                // dropped.
                if (m_selectedResourceKeyType != value)
                {
                    m_selectedResourceKeyType = value;

                    // clear selected resource
                    SelectedResource = null;

                    // update the resources list
                    UpdateResourcesList();

                    this.OnPropertyChanged(s_selectedResourceKeyTypeChangedArgs);
                }
            }
        }

        /// <summary>
        /// Gets the resource keys.
        /// </summary>
        /// <value>The resource keys.</value>
        public System.Collections.ObjectModel.ObservableCollection<ResourceTrackerResourceViewModel> Resources
        {
            get
            {
                return m_resources;
            }
        }

        /// <summary>
        /// Gets or sets the selected resource.
        /// </summary>
        /// <value>The selected resource.</value>
        public ResourceTrackerResourceViewModel SelectedResource
        {
            get
            {
                return m_selectedResource;
            }
            set
            {
                // Reference comparison is used because wrappers are recreated on each rebuild, and
                // a new wrapper for the same resource must still refresh consumers.
                if (!ReferenceEquals(m_selectedResource, value))
                {
                    m_selectedResource = value;

                    // update the consumers list
                    UpdateConsumers();

                    this.OnPropertyChanged(s_selectedResourceChangedArgs);
                }
            }
        }

        /// <summary>
        /// Gets the resource key filter.
        /// </summary>
        /// <value>The resource key filter.</value>
        public NameFilter ResourceKeyFilter
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the consumers.
        /// </summary>
        /// <value>The consumers.</value>
        public System.Collections.ObjectModel.ObservableCollection<ResourceTrackerConsumerViewModel> Consumers
        {
            get
            {
                return m_consumers;
            }
        }

        /// <summary>
        /// Gets the consumer filter.
        /// </summary>
        /// <value>The consumer filter.</value>
        public NameFilter ConsumerFilter
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the command to select consumers in the resource trackers view.
        /// </summary>
        /// <value>The command to select consumers in the resource trackers view.</value>
        public ParameterCommand<Resource> SelectConsumerInResourcesCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the title of the resource tracker view.
        /// </summary>
        /// <value>The title of the data view.</value>
        public string Title
        {
            get
            {
                return m_title;
            }
            private set
            {
                if (m_title != value)
                {
                    m_title = value;

                    this.OnPropertyChanged(s_titleChangedEventArgs);
                    // Name returns Title, so both notifications are raised for one change.
                    this.OnPropertyChanged(s_nameChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether diagnostic resources should be shown.
        /// </summary>
        public bool ShowDiagnosticResources
        {
            get
            {
                var retVal = false;

                if (m_showDiagnosticResources.HasValue)
                {
                    retVal = m_showDiagnosticResources.Value;
                }
                else
                {
                    // The global option is read at most once until the options object reports a
                    // change; the cached value is then discarded in
                    // OnShowDiagnosticResourcesChanged.
                    if (!m_globalShowDiagnosticResources.HasValue)
                    {
                        m_globalShowDiagnosticResources =
                            MetadataContext.Current.DiagnosticOptions.ShowDiagnosticResources;
                    }

                    retVal = m_globalShowDiagnosticResources.Value;
                }

                return retVal;
            }

            set
            {
                // The first assignment always notifies and refreshes, even when it equals the
                // value currently inherited from the global option, because it turns an inherited
                // value into an explicit one.
                if (!m_showDiagnosticResources.HasValue ||
                    m_showDiagnosticResources.Value != value)
                {
                    m_showDiagnosticResources = value;

                    this.OnPropertyChanged(s_showDiagnosticResourcesChangedEventArgs);

                    // The filter reads this property, so the view must be refreshed for the new
                    // value to hide or reveal diagnostic resources.
                    m_resourcesView.Refresh();
                }
            }
        }

        /// <summary>
        /// Gets the name of this view model.
        /// </summary>
        /// <value>The name of this view model.</value>
        public string Name 
        {
            get
            {
                return this.Title;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance should be displayed.
        /// </summary>
        /// <value><see langword="true"/> if this instance is display; otherwise, <see langword="false"/>.</value>
        public bool Display
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            // Loading is queued on the current dispatcher instead of run inline, so the first
            // resource scan happens after the caller returns while the loading title is shown.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                new System.Action(RefreshResources));
        }

        /// <summary>
        /// Handles the FilterChanged event of the ResourceKeyFilter control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ResourceKeyFilter_FilterChanged(object sender, EventArgs eventArgs)
        {
            FilterResourceKeys(m_selectedResource);
        }

        /// <summary>
        /// Filters the resource keys.
        /// </summary>
        /// <param name="selectedResource">The resource to select after filtering.</param>
        private void FilterResourceKeys(ResourceTrackerResourceViewModel selectedResource)
        {
            m_resourcesView.Refresh();

            // With no prior selection the view's current item is left as the refresh set it.
            if (selectedResource != null)
            {
                m_resourcesView.MoveCurrentTo(selectedResource);
            }
        }

        /// <summary>
        /// Determines whether the name of the specified resource passes the filter.
        /// </summary>
        /// <param name="obj">The resource to be checked.</param>
        /// <returns>
        /// <see langword="true"/> if the name of the resource passes the filter; otherwise, <see langword="false"/>
        /// </returns>
        private bool DoesResourceNamePassFilter(object obj)
        {
            bool retVal = false;

            ResourceTrackerResourceViewModel wrapper =
                (ResourceTrackerResourceViewModel)obj;

            if (wrapper != null)
            {
                retVal = DoesResourceKeyPassFilter(wrapper.Resource.Key);
            }

            return retVal;
        }

        /// <summary>
        /// Determines whether the model name of the resource key passes the filter.
        /// </summary>
        /// <param name="key">The resource key to be checked.</param>
        /// <returns>
        /// <see langword="true"/> if the key model name of the resource key passes the filter; otherwise, <see langword="false"/>
        /// </returns>
        private bool DoesResourceKeyPassFilter(ResourceKey key)
        {
            bool retVal = false;

            // A null key or a key with a null or empty name never passes, whatever the filter text
            // is.
            if (!String.IsNullOrEmpty(key?.Name))
            {
                // ensure basic name filter passes
                retVal = ResourceKeyFilter.IsMatch(key.Name);

                if (retVal)
                {
                    // candidate resources, only fetched when needed
                    IEnumerable<Resource> matchedResources = null;

                    // check content protection
                    if (!m_showProtectedContent)
                    {
                        // A key is hidden when any resource sharing its key is protected, even if
                        // other resources with that key are not.
                        matchedResources = m_setup.GetAllResourcesMatchingKey(key);
                        retVal = !matchedResources.Any(r => r.IsProtected);
                    }

                    // check diagnostic resources
                    if (retVal && !ShowDiagnosticResources)
                    {
                        // The resource list is fetched only once, reusing the result of the
                        // protection check when that check already ran.
                        if (matchedResources == null)
                        {
                            matchedResources = m_setup.GetAllResourcesMatchingKey(key);
                        }

                        // ensure at least one matched resource can be displayed
                        retVal = matchedResources.Any(r => !r.IsDiagnostic);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Handles the FilterChanged event of the ConsumerFilter control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ConsumerFilter_FilterChanged(object sender, EventArgs eventArgs)
        {
            m_consumersView.Refresh();
        }

        /// <summary>
        /// Determines whether the model name of the specified consumer passes the filter.
        /// </summary>
        /// <param name="obj">The consumer to be checked.</param>
        /// <returns>
        /// <see langword="true"/> if the model name of the consumer passes the filter; otherwise, <see langword="false"/>
        /// </returns>
        private bool DoesConsumerNamePassFilter(object obj)
        {
            ResourceTrackerConsumerViewModel wrapper =
                (ResourceTrackerConsumerViewModel)obj;

            return ConsumerFilter.IsMatch(wrapper.Name);
        }

        /// <summary>
        /// Updates the resources list.
        /// </summary>
        private void UpdateResourcesList()
        {
            // The selected wrapper is captured before Clear because the list is rebuilt with fresh
            // wrappers; the old instance is passed on so the view can try to keep it current.
            var oldSelectedResource = m_selectedResource;

            // The old wrappers are cleared without being disposed, unlike consumers in
            // UpdateConsumers.
            m_resources.Clear();

            if (m_selectedResourceKeyType != null)
            {
                var resourceList = new List<ResourceTrackerResourceViewModel>();

                // Load hidden resources only on Qualefen domain
                var onQualefenDomain = QualefenDomain.IsOnQualefenDomain;

                foreach (var k in m_setup.GetResourceKeys(m_selectedResourceKeyType))
                {
                    foreach (var r in m_setup.GetAllResourcesMatchingKey(k))
                    {
                        // Hidden resources are included only on the Qualefen domain; elsewhere
                        // they never reach the list or the filter.
                        if (onQualefenDomain || !r.IsHidden)
                        {
                            resourceList.Add(new ResourceTrackerResourceViewModel(r));
                        }
                    }
                }
                // Items are collected first and added in one call so the collection is filled in a
                // single batch instead of raising a change per resource.
                m_resources.AddRange(resourceList);

                FilterResourceKeys(oldSelectedResource);
            }
            // The title changes from the loading text to the final one after the first rebuild,
            // including when no key type is selected.
            Title = SetupResources.Title_Resources;
        }

        /// <summary>
        /// Updates the consumers list.
        /// </summary>
        private void UpdateConsumers()
        {
            // clear existing consumers
            foreach (var w in m_consumers)
            {
                w.Dispose();
            }

            m_consumers.Clear();

            if (m_selectedResource != null)
            {
                ResourceKey resourceKey = m_selectedResource.Resource.Key;


                // get actual resource
                Resource resource = m_setup.ResolveResource(resourceKey);

                if (resource != null)
                {
                    // account for consumers of multiple types
                    var consumers = m_setup.GetResourceConsumers(
                        resourceKey).Distinct().ToArray();

                    // Load hidden consumers only on Qualefen domain
                    var onQualefenDomain = QualefenDomain.IsOnQualefenDomain;

                    // add the consumers
                    foreach (var c in consumers)
                    {
                        // ignore self-referencing resources
                        if (c != resource)
                        {
                            var current = c;
                            // The consumer counts as diagnostic when its nearest Resource ancestor
                            // is hidden; with no such ancestor it is not diagnostic.
                            var consumerIsDiagnostic = current.GetFirstAncestorOfType<Resource>(true)?.IsHidden ?? false;
                            if (onQualefenDomain || !consumerIsDiagnostic)
                            {
                                // find consumer name
                                PropertyInfo nameProperty = c.GetType().GetProperty(@"Name");

                                // if this consumer doesn't have a name, walk up the tree until we find one that does (e.g. if consumer is a 
                                // SensorReference, then it might not have a name but we can find it on the parent)
                                while (current != null && nameProperty == null)
                                {
                                    current = current.Parent;

                                    if (current != null)
                                    {
                                        nameProperty = current.GetType().GetProperty(@"Name");
                                    }
                                }

                                if (nameProperty != null)
                                {
                                    // add the consumer to our list
                                    m_consumers.Add(
                                        new ResourceTrackerConsumerViewModel(
                                            current, nameProperty, consumerIsDiagnostic));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the ResourcesChanged event of the m_setup object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ResourcesChangedEventArgs"/> instance containing the event data.</param>
        private void m_setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
        {
            RefreshResources();
        }

        /// <summary>
        /// Handles the ResourceConsumersChanges event of the m_setup object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ResourceConsumersChangedEventArgs"/> instance containing the event data.</param>
        private void m_setup_ResourceConsumersChanged(object sender, ResourceConsumersChangedEventArgs e)
        {
            // if the consumers of the currently selected resource have changed, then update the consumers list
            if (m_selectedResource != null && e.Changed == m_selectedResource.Resource.Key)
            {
                UpdateConsumers();
            }
        }

        /// <summary>
        /// Refreshes the resources.
        /// </summary>
        private void RefreshResources()
        {
            if (m_setup != null)
            {
                // changed the code to account for any newly added key types (e.g.
                // the resources aren't bound to anything, so we don't catch changes)
                var newResourceKeyTypes = from t in (from r in m_setup.ResourceKeys
                                                     select r.GetType()).Distinct()
                    where !ResourceKey.GetIsHidden(t)
                    select t;

                // Key types whose display name is the unknown marker are left out, since their
                // type has not been loaded.
                newResourceKeyTypes = newResourceKeyTypes.Where(r => ResourceKey.GetTypeDisplayName(r) != s_unknownResourceKeyTypeDisplayName);

                // store selected item
                var oldSelectedResourceKeyType = m_selectedResourceKeyType;

                // remove any no longer in use
                var toRemove = from e in m_resourceKeyTypes.ToList()
                               where !newResourceKeyTypes.Contains(e)
                               select e;

                foreach (var t in toRemove)
                {
                    m_resourceKeyTypes.Remove(t);
                }

                // add any new ones
                m_resourceKeyTypes.AddRange(
                    from n in newResourceKeyTypes
                    where !m_resourceKeyTypes.Contains(n)
                    select n);

                // restore selected item (to trigger properties changed)
                SelectedResourceKeyType = oldSelectedResourceKeyType;

                // If the previous type disappeared, the selection stays on a type no longer
                // listed, so the else branch replaces it.
                if (m_resourceKeyTypes.Contains(m_selectedResourceKeyType))
                {
                    // update the resource list
                    UpdateResourcesList();

                    // check if the current selection is still valid
                    if (!m_resources.Contains(m_selectedResource))
                    {
                        // clear current selection
                        SelectedResource = null;
                    }
                }
                else
                {
                    // try the default resource key type
                    SelectedResourceKeyType = m_resourceKeyTypes.FirstOrDefault(
                        r => r.Name == s_defaultResourceKeyType);

                    if (SelectedResourceKeyType == null)
                    {
                        // just pick the first one
                        SelectedResourceKeyType = m_resourceKeyTypes.FirstOrDefault();
                    }

                    if (SelectedResourceKeyType == null)
                    {
                        // no key type to select, so rebuild the empty list to set the title
                        UpdateResourcesList();
                    }
                }
            }
        }

        /// <summary>
        /// Selects the consumer of the specified resource in the resource view.
        /// </summary>
        /// <param name="resource">The resource.</param>
        private void SelectConsumerInResources(Resource resource)
        {
            ResourceKey key = resource.Key;

            // select resource key type in resources tab page...
            m_resourceKeyTypesView.MoveCurrentTo(key.GetType());

            // check if key name is not filtered out
            if (!DoesResourceKeyPassFilter(key))
            {
                // clear name filter
                ResourceKeyFilter.Filter = String.Empty;
            }

            // move to specific resource
            m_resourcesView.MoveCurrentTo(m_resources.FirstOrDefault(r => r.Resource == resource));
        }

        /// <summary>
        /// Called when the show diagnostic resources option has changed due to the DiagnosticOptions
        /// object having notified of the change.
        /// </summary>
        private void OnShowDiagnosticResourcesChanged()
        {
            var notifyAndRefreshFlag = true;

            if (m_showDiagnosticResources.HasValue)
            {
                if (!m_showDiagnosticResources.Value)
                {
                    // reset to using default
                    m_showDiagnosticResources = null;
                }
                else
                {
                    // diagnostic resources were explicitly set to be shown, so the option change has no effect
                    notifyAndRefreshFlag = false;
                }
            }

            if (m_globalShowDiagnosticResources.HasValue)
            {
                // discard the cached option value so that it is read again
                m_globalShowDiagnosticResources = null;
            }

            // notify of the change and re-evaluate which resources should be shown
            if (notifyAndRefreshFlag)
            {
                this.OnPropertyChanged(s_showDiagnosticResourcesChangedEventArgs);
                // The resources view filter calls ShowDiagnosticResources for every item, so
                // refreshing after the cache reset makes each item re-read the new global value.
                m_resourcesView.Refresh();
            }
        }

        /// <summary>
        /// Instances of this type act as a bridge between the diagnostic options' event
        /// and the view model that handles it, so that the event subscription does not
        /// keep the view model alive.
        /// </summary>
        private class DiagnosticsOptionsEventProxy : MarshalByRefObject, IMarshalByRefObject, IDisposable
        {
            /// <summary>
            /// The callback to call when the hooked-on event has been raised.
            /// </summary>
            private readonly Action m_callback;

            /// <summary>
            /// Whether this instance has been disposed.
            /// </summary>
            private bool m_disposed;

            /// <summary>
            /// Lifetime sponsor onto options object instance.
            /// </summary>
            private readonly ISponsor m_sponsor = new ClientSponsor();

            /// <summary>
            /// Initializes a new DiagnosticsOptionsEventProxy instance.
            /// </summary>
            /// <param name="callback">Callback to call whenever event
            /// is raised</param>
            public DiagnosticsOptionsEventProxy(Action callback)
            {
                m_callback = callback;

                MetadataContext.Current
                    .DiagnosticOptions.GetLifetimeServiceAsILease().Register(m_sponsor);
                MetadataContext.Current.DiagnosticOptions.ShowDiagnosticResourcesChanged +=
                    new EventHandler(DiagnosticOptions_ShowDiagnosticResourcesChanged);
            }

            /// <summary>
            /// Disposes of this instance's hooking of options instance's event.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Disposes of resources in use by this instance, including removing
            /// options object's lifetime dependency (by releasing the sponsor) and
            /// event listener (i.e. unhooking the event handler).
            /// </summary>
            /// <param name="disposing">Whether we should actually dispose of the object (if it hasn't already been
            /// disposed)</param>
            private void Dispose(bool disposing)
            {
                // Repeated Dispose calls are ignored, so the event is unhooked and the sponsor
                // unregistered only once.
                if (disposing && !m_disposed)
                {
                    MetadataContext.Current.DiagnosticOptions.ShowDiagnosticResourcesChanged -=
                        new EventHandler(DiagnosticOptions_ShowDiagnosticResourcesChanged);
                    MetadataContext.Current
                        .DiagnosticOptions.GetLifetimeServiceAsILease().Unregister(m_sponsor);

                    m_disposed = true;
                }
            }

            /// <summary>
            /// Gets lifetime service associated with this instance.
            /// </summary>
            /// <returns>Lifetime service instance associated with this object</returns>
            ILease IMarshalByRefObject.GetLifetimeServiceAsILease()
            {
                // Returns the lease the remoting infrastructure creates for this proxy through
                // MarshalByRefObject.
                return (ILease)base.InitializeLifetimeService();
            }

            /// <summary>
            /// Transfers event to callback method.
            /// </summary>
            /// <param name="sender">The origin of this event</param>
            /// <param name="e">Event parameters</param>
            private void DiagnosticOptions_ShowDiagnosticResourcesChanged(object sender, EventArgs e)
            {
                // The proxy only forwards the event; the view model handles it in
                // OnShowDiagnosticResourcesChanged.
                m_callback();
            }
        }
        #endregion
    }
}
