using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// Defines a view-model base for an offload
    /// </summary>
    public abstract class OffloadViewModelBase : DisposableNotifyPropertyChangedBase
    {
        #region Private Fields

        private readonly ObservableCollection<OutingViewModel> m_outings =
                                                             new ObservableCollection<OutingViewModel>();
        private readonly ICollectionView m_outingsView;

        private bool m_isScrutineering;
        private bool m_displayOffloads;
        private bool m_isExpanded;
        private bool m_isUpdating;
        private string m_lastError;
        private string m_displayName;

        private ObservableCollection<IOuting> m_sourceOutings;

        #endregion Private Fields

        #region Internal Abstract Methods

        /// <summary>
        /// Gets this offloads container's collection of offloadable outings
        /// </summary>
        internal abstract IEnumerable<IOuting> OffloadableOutings
        {
            get;
        }

        /// <summary>
        /// Refreshes this offloads container's collection of available outings 
        /// </summary>
        internal abstract void Refresh();

        /// <summary>
        /// Offloads all data assoicated with this offloads container
        /// </summary>
        /// <param name="checkForMissingSecondaryLoggers">Set to `true` to check for missing secondary loggers, else set to `false` to suppress this check</param>
        internal abstract void OffloadAll(bool checkForMissingSecondaryLoggers);

        /// <summary>
        /// Deletes all data associated with this offloads container
        /// </summary>
        internal abstract void DeleteAll();

        /// <summary>
        /// Cancels all outstanding offloads on this container
        /// </summary>
        internal abstract void CancelOffloads();

        #endregion Internal Abstract Methods

        #region Constructor

        /// <summary>
        /// Initialises a new <see cref="OffloadViewModelBase"/>
        /// </summary>
        /// <param name="parent">
        /// A reference to the <see cref="OffloadSectionViewModel"/> instance which owns
        /// this instance. <paramref name="parent"/> is a required parameter and must not
        /// be <c>null</c> else a <see cref="System.ArgumentNullException"/> will be 
        /// thrown
        /// </param>
        /// <param name="displayName">The associated value for the <see cref="DisplayName"/> property</param>
        /// <param name="id">The associated value for the <see cref="Id"/> property</param>
        protected OffloadViewModelBase(OffloadSectionViewModel parent, string displayName, string id)
            : this(parent)
        {
            // This runs after the parent constructor has set Parent, which the DisplayName setter
            // needs in order to refresh the parent's view.
            DisplayName = displayName;
            Id = id;
        }

        /// <summary>
        /// Initialises a new <see cref="OffloadViewModelBase"/>
        /// </summary>
        /// <param name="parent">
        /// A reference to the <see cref="OffloadSectionViewModel"/> instance which owns
        /// this instance. <paramref name="parent"/> is a required parameter and must not
        /// be <c>null</c> else a <see cref="System.ArgumentNullException"/> will be 
        /// thrown
        /// </param>
        protected OffloadViewModelBase(OffloadSectionViewModel parent)
        {
            // The parent is dereferenced straight away and is also used by DisplayName,
            // OffloadOptions and UpdateSelection, so it cannot be null.
            if (parent == null)
            {
                throw new System.ArgumentNullException("parent");
            }

            Parent = parent;
            // These subscriptions tie this instance to the parent's lifetime. Dispose removes them
            // again, so a disposed instance is not kept alive or called by the parent.
            Parent.ShowDeletedOutingsChanged += Parent_ShowDeletedOutingsChanged;
            Parent.ShowShortOutingsChanged += Parent_ShowShortOutingsChanged;
            IsExpanded = true;

            RefreshCommand = new ParameterlessCommand(OnRefreshCommand);
            OffloadAllCommand = new ParameterlessCommand(OnOffloadAllCommand);
            DeleteAllCommand = new ParameterlessCommand(OnDeleteAllCommand);
            CancelOffloadsCommand = new ParameterlessCommand(OnCancelOffloadsCommand);

            // This is the shared default view of m_outings, so any WPF control bound to Outings
            // gets the same sort, filter and current item as this class.
            m_outingsView = CollectionViewSource.GetDefaultView(m_outings);
            // Sorts newest first on the wrapped outing's StartTime. The path is resolved through
            // reflection, so renaming Outing or StartTime breaks the sort with no compile error.
            m_outingsView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Outing.StartTime", System.ComponentModel.ListSortDirection.Descending));
            // Items that are null or whose ShouldShow is false are hidden. A wrapper must call
            // UpdateShouldShow for the view to pick up a change, as the parent flag handlers below
            // do.
            m_outingsView.Filter = o => ((OutingViewModel)o)?.ShouldShow ?? false;
            m_outingsView.CurrentChanged += m_outingsView_CurrentChanged;
        }
        
        #endregion Constructor
        
        #region IDisposable Support

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Setting this to null detaches from the source collection and disposes every
                // wrapper through the property setter.
                SourceOutings = null;

                if (Parent != null)
                {
                    Parent.ShowDeletedOutingsChanged -= Parent_ShowDeletedOutingsChanged;
                    Parent.ShowShortOutingsChanged -= Parent_ShowShortOutingsChanged;
                }

                m_outingsView.CurrentChanged -= m_outingsView_CurrentChanged;
            }
        }

        #endregion IDisposable Support

        #region Public Properties

        /// <summary>
        /// Gets or sets a value which represents the display name for this instance
        /// </summary>
        public string DisplayName
        {
            get
            {
                return m_displayName;
            }

            protected set
            {
                if (m_displayName != value)
                {
                    m_displayName = value;
                    // The parent's collection view is refreshed so that its sort or filter, which
                    // may depend on the name, picks up the new value.
                    Parent.RefreshCollectionView();
                    OnPropertyChanged(s_displayNameChanged);
                }
            }
        }

        /// <summary>
        /// Gets a value which represents the unique identifier for this instance
        /// </summary>
        public string Id { get; protected set; }

        /// <summary>
        /// Gets a value which indicates if the offloads section is a removable storage
        /// device
        /// </summary>
        public bool BelongsToRemovableDevice { get; protected set; }

        /// <summary>
        /// Gets a value which indicates if offloads should be shown
        /// </summary>
        public bool DisplayOffloads
        {
            get
            {
                return m_displayOffloads;
            }
            protected set
            {
                if (m_displayOffloads != value)
                {
                    m_displayOffloads = value;
                    OnPropertyChanged(s_displayOffloadsChanged);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value which indicates the expanded state of this instance
        /// <see cref="OffloadViewModelBase"/>
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return m_isExpanded;
            }

            set
            {
                if (m_isExpanded != value)
                {
                    m_isExpanded = value;
                    OnPropertyChanged(s_isExpandedChanged);
                }
            }
        }

        /// <summary>
        /// Gets a reference to the <see cref="DordaVio.Toolset.Offload.OffloadOptions"/>
        /// instance associated with this instance
        /// </summary>
        public OffloadOptions OffloadOptions { get { return Parent.OffloadOptions; } }

        /// <summary>
        /// Gets a value which indicates if the offloads section is scrutineering
        /// </summary>
        public bool IsScrutineering
        {
            get
            {
                return m_isScrutineering;
            }
            protected set
            {
                if (m_isScrutineering != value)
                {
                    m_isScrutineering = value;
                    OnPropertyChanged(s_isScrutineeringChanged);
                }
            }
        }

        protected ObservableCollection<DordaVio.Toolset.Offload.IOuting> SourceOutings
        {
            get
            {
                return m_sourceOutings;
            }

            set
            {
                // Only a different instance triggers a rebuild. Assigning the same collection
                // again keeps the existing wrappers and the current selection.
                if (!ReferenceEquals(m_sourceOutings, value))
                {
                    if (m_sourceOutings != null)
                    {
                        // The handler must be detached from the old collection before switching,
                        // else changes to a collection no longer shown would still add and remove
                        // wrappers here.
                        m_sourceOutings.CollectionChanged -= m_sourceOutings_CollectionChanged;
                    }

                    // Each wrapper is disposed before the list is cleared, so that wrappers built
                    // over the old source do not outlive it. The same runs on Dispose, where
                    // SourceOutings is set to null.
                    foreach (OutingViewModel vm in m_outings)
                    {
                        vm.Dispose();
                    }

                    m_outings.Clear();
                    m_sourceOutings = value;

                    if (m_sourceOutings != null)
                    {
                        m_sourceOutings.CollectionChanged += m_sourceOutings_CollectionChanged;
                        m_outings.AddRange(from outing in m_sourceOutings
                                           select new OutingViewModel(outing, this));
                    }
                    
                    // Selecting the first visible item lets a view holding a single outing report
                    // it to the parent as the selection; with several outings the CurrentChanged
                    // handler does this instead.
                    m_outingsView.MoveCurrentToFirst();

                    // The count is taken over the filtered view, so hidden short or deleted
                    // outings do not count. When exactly one outing is visible, the move to first
                    // may leave the current item unchanged and raise no CurrentChanged, so the
                    // selection is pushed to the parent here.
                    if (m_outingsView.Cast<object>().Count() == 1)
                    {
                        UpdateSelection();
                    }
                }
            }
        }

        public IEnumerable<OutingViewModel> Outings
        {
            get
            {
                return m_outings;
            }
        }

        public OffloadSectionViewModel Parent { get; private set; }

        /// <summary>
        /// Gets a value which represents the error from the last offload that occurred
        /// </summary>
        public string LastError
        {
            get
            {
                return m_lastError;
            }

            protected set
            {
                if (m_lastError != value)
                {
                    // HasError is read before the new value is stored, so a change notification
                    // for it is raised only when the value moves between null or empty and
                    // non-empty. For example, going from "a" to "b" raises only LastError.
                    bool hasError = HasError;
                    m_lastError = value;
                    OnPropertyChanged(s_lastErrorChanged);
                    if (HasError != hasError)
                    {
                        OnPropertyChanged(s_hasErrorChanged);
                    }
                }
            }
        }

        public bool HasError
        {
            get
            {
                return !string.IsNullOrEmpty(m_lastError);
            }
        }

        /// <summary>
        /// Gets a value which indicates if this instance is updating its collection
        /// of available offloadable outings
        /// </summary>
        public bool IsUpdating
        {
            get
            {
                return m_isUpdating;
            }
            protected set
            {
                if (m_isUpdating != value)
                {
                    m_isUpdating = value;
                    OnPropertyChanged(s_isUpdatingChanged);
                }
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Clears the current selection in the associated tree
        /// </summary>
        public void ClearOutingSelection()
        {
            // Moving to null raises CurrentChanged, and UpdateSelection then removes this instance
            // from the parent's selection.
            m_outingsView.MoveCurrentTo(null);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Keeps m_outings in step with the source, one wrapper per outing, matched by reference.
        /// Move notifications are ignored, since the view sorts on its own.
        /// </summary>
        private void m_sourceOutings_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    m_outings.AddRange(from outing in e.NewItems.Cast<IOuting>()
                                       select new OutingViewModel(outing, this));
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:

                    foreach (IOuting outing in e.OldItems)
                    {
                        // Wrappers are matched by reference, not by equality, so an outing that is
                        // equal to another but a separate object does not remove the wrong
                        // wrapper. An outing with no wrapper is skipped.
                        OutingViewModel vm = m_outings.FirstOrDefault(v => ReferenceEquals(v.Outing, outing));
                        if (vm != null)
                        {
                            vm.Dispose();
                            m_outings.Remove(vm);
                        }
                    }
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:

                    foreach (IOuting outing in e.OldItems)
                    {
                        OutingViewModel vm = m_outings.FirstOrDefault(v => ReferenceEquals(v.Outing, outing));
                        if (vm != null)
                        {
                            vm.Dispose();
                            m_outings.Remove(vm);
                        }
                    }

                    m_outings.AddRange(from outing in e.NewItems.Cast<IOuting>()
                                       select new OutingViewModel(outing, this));
                    break;

                // A Reset carries no OldItems, so every wrapper is disposed and the list is
                // rebuilt from the whole source collection.
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    foreach (OutingViewModel vm in m_outings)
                        vm.Dispose();
                    m_outings.Clear();
                    m_outings.AddRange(from outing in m_sourceOutings
                                       select new OutingViewModel(outing, this));
                    break;
            }
        }

        private void m_outingsView_CurrentChanged(object sender, System.EventArgs e)
        {
            UpdateSelection();
        }

        /// <summary>
        /// Updates the selected outing in the <see cref="OffloadSectionViewModel"/>
        /// </summary>
        private void UpdateSelection()
        {
            // CurrentItem is null when nothing is current, for example after ClearOutingSelection,
            // and in that case this instance is removed from the parent's selection instead.
            OutingViewModel selectedOuting = (OutingViewModel)m_outingsView.CurrentItem;

            if (selectedOuting != null)
            {
                Parent.UpdateSelection(this, selectedOuting);
            }
            else
            {
                Parent.TryRemoveFromSelection(this);
            }
        }


        /// <summary>
        /// Called when the 'Show Short Outings' flag changes
        /// </summary>
        /// <param name="sender">The sending instance</param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data
        /// </param>
        private void Parent_ShowShortOutingsChanged(object sender, System.EventArgs e)
        {
            // Only short outings can change visibility when this flag flips, so the other wrappers
            // are left alone.
            foreach (var vm in m_outings.Where(vm => vm.Outing.IsShort))
            {
                vm.UpdateShouldShow();
            }
        }

        /// <summary>
        /// Called when the 'Show Deleted Outings' flag changes
        /// </summary>
        /// <param name="sender">The sending instance</param>
        /// <param name="e">
        /// The <see cref="System.EventArgs"/> instance containing the event data
        /// </param>
        private void Parent_ShowDeletedOutingsChanged(object sender, System.EventArgs e)
        {
            // Only outings marked for deletion can change visibility when this flag flips.
            foreach (var vm in m_outings.Where(vm => vm.Outing.IsMarkedForDeletion))
            {
                vm.UpdateShouldShow();
            }
        }

        #endregion Private Methods
        
        #region Commands

        public ParameterlessCommand RefreshCommand { get; private set; }

        private void OnRefreshCommand()
        {
            Refresh();
        }

        public ParameterlessCommand OffloadAllCommand { get; private set; }

        private void OnOffloadAllCommand()
        {
            // The command always asks for the missing secondary logger check. Only a direct call
            // to OffloadAll can suppress it.
            OffloadAll(true);
        }

        public ParameterlessCommand DeleteAllCommand { get; private set; }

        private void OnDeleteAllCommand()
        {
            DeleteAll();
        }

        public ParameterlessCommand CancelOffloadsCommand { get; private set; }

        private void OnCancelOffloadsCommand()
        {
            CancelOffloads();
        }

        
        #endregion Commands

        #region Binding Proxies

        /// <summary>
        /// The event args are cached once per property, so raising a change notification does not
        /// allocate.
        /// </summary>
        private static readonly System.ComponentModel.PropertyChangedEventArgs
           s_isScrutineeringChanged = new System.ComponentModel.PropertyChangedEventArgs("IsScrutineering");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            s_displayOffloadsChanged = new System.ComponentModel.PropertyChangedEventArgs("DisplayOffloads");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            s_isExpandedChanged = new System.ComponentModel.PropertyChangedEventArgs("IsExpanded");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
           s_lastErrorChanged = new System.ComponentModel.PropertyChangedEventArgs("LastError");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
           s_hasErrorChanged = new System.ComponentModel.PropertyChangedEventArgs("HasError");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            s_isUpdatingChanged = new System.ComponentModel.PropertyChangedEventArgs("IsUpdating");

        private static readonly System.ComponentModel.PropertyChangedEventArgs
            s_displayNameChanged = new System.ComponentModel.PropertyChangedEventArgs("DisplayName");

        #endregion Binding Proxies
    }
}
