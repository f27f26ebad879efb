using DordaVio.Toolset.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DordaVio.Toolset.Controls {
    public class ItemsControlWithDetails : ListBox {
        public ItemsControlWithDetails() {
            // Loaded and Unloaded can each fire more than once over the control's life, so the
            // handlers test the current state before starting or stopping work.
            Loaded += ItemsControlWithDetails_Loaded;
            Unloaded += ItemsControlWithDetails_Unloaded;
        }

        #region BindingGroup Change
        /// <summary>
        /// Moves the PropertyChanged subscription from the old DataContext to the new one, then
        /// rebuilds the item subscriptions. Rebuilding also queues a validation pass.
        /// </summary>
        private void ItemsControlWithDetails_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            DisconnectFromUpdates(e.OldValue);
            ConnectToUpdates(e.NewValue);

            if (m_connectedItems.Any()) {
                // The tracked list is copied first because DisconnectFromItems removes from
                // m_connectedItems while looping. List would throw if it were changed during its
                // own enumeration.
                DisconnectFromItems(m_connectedItems.ToList());
            }

            if (Items.Any()) {
                ConnectToItems(Items);
            }
        }
        #endregion
        #region Updates Notification

        /// <summary>
        /// Connects to the notification of changes in the INotifyPropertyChanged interface.
        /// </summary>
        /// <param name="dataContext">dataContext to connect the changes to.</param>
        private void ConnectToUpdates(object dataContext) {
            INotifyPropertyChanged notifyPropertyChanged = dataContext as INotifyPropertyChanged;

            if (notifyPropertyChanged != null) {
                notifyPropertyChanged.PropertyChanged += notifyPropertyChanged_PropertyChanged;
            }
        }

        /// <summary>
        /// Disconnects to the notification of changes in the INotifyPropertyChanged interface.
        /// </summary>
        /// <param name="dataContext">dataContext to disconnect the changes to.</param>
        private void DisconnectFromUpdates(object dataContext) {
            INotifyPropertyChanged notifyPropertyChanged = dataContext as INotifyPropertyChanged;

            if (notifyPropertyChanged != null) {
                notifyPropertyChanged.PropertyChanged -= notifyPropertyChanged_PropertyChanged;
            }
        }

        /// <summary>
        /// Calls validation when the DataContext notifies that something has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void notifyPropertyChanged_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // A change to any property of the DataContext, whatever its name, queues a full
            // validation pass over all items.
            QueueValidation();
        }
        #endregion
        #region Loaded/Unloaded

        /// <summary>
        /// Adding a listener to monitor any changes to the DataContext.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ItemsControlWithDetails_Loaded(object sender, RoutedEventArgs e) {
            // AutoFocusOnLoad is read only here, so changing it after load has no effect until the
            // next Loaded.
            if (AutoFocusOnLoad) {
                if (Items.Count > 0) {
                    // An out-of-range index, including -1 for no selection, is reset to the first
                    // item.
                    if (SelectedIndex < 0 || SelectedIndex >= Items.Count) {
                        SelectedIndex = 0;
                    }

                    // The container can be null when it has not been generated yet, for example
                    // under virtualization. Focus is then skipped.
                    UIElement selectedItemContainer = ItemContainerGenerator.ContainerFromItem(SelectedItem) as UIElement;
                    selectedItemContainer?.Focus();
                }
                else {
                    // With no items, the control itself takes focus so the keyboard shortcuts
                    // still reach it.
                    Focus();
                }
            }
            #region Binding Group Validation Setting
            ICollectionView defaultView = CollectionViewSource.GetDefaultView(Items);

            // Grouping is set up only on load, so changing GroupProperty or its converter later
            // does not regroup.
            if (!string.IsNullOrEmpty(GroupProperty)) {
                // Skipped when the view already has group descriptions, so a repeated Loaded does
                // not add a second grouping level.
                if (defaultView.GroupDescriptions.Any() == false) {
                    if (GroupPropertyValueConverter != null) {
                        // With a converter, group names are compared using the current culture's
                        // rules.
                        defaultView.GroupDescriptions.Add(
                            new PropertyGroupDescription(GroupProperty,
                                GroupPropertyValueConverter,
                                StringComparison.CurrentCulture));
                    }
                    else {
                        defaultView.GroupDescriptions.Add(new PropertyGroupDescription(GroupProperty));
                    }
                }
            }

            // Property-change tracking is set up only when the item binding group has validation
            // rules. Without rules, no item or DataContext events are subscribed.
            if (ItemBindingGroup != null && ItemBindingGroup.ValidationRules.Any()) {
                ConnectToUpdates(DataContext);
                DataContextChanged += ItemsControlWithDetails_DataContextChanged;

                if (m_connectedItems.Any()) {
                    DisconnectFromItems(m_connectedItems.ToList());
                }

                if (Items.Any()) {
                    ConnectToItems(Items);
                }
            }
            #endregion
            #region Synchronisation
            SynchronizationManager synchronizationManager = GetSynchronizationManager(this);
            // Loaded can fire again after Unloaded, for example when the control is moved in the
            // visual tree. Unloaded stopped the synchronizer, so it is restarted here. The
            // IsSynchronizing test keeps a running synchronizer from being replaced.
            if (synchronizationManager != null && synchronizationManager.IsSynchronizing == false) {
                // The current item is taken before the selection is cleared. Clearing
                // SelectedItems on a selector synchronized with the current item also moves the
                // view's CurrentItem.
                object currentItem = defaultView.CurrentItem;

                // Starting from an empty selection means the selection becomes exactly the bound
                // list's items. The bound list is then rewritten from that selection.
                SelectedItems.Clear();
                synchronizationManager.StartSynchronizingList();

                // The current item is put back only if clearing left it null, so an item that
                // became current during the start is not overridden.
                if (IsSynchronizedWithCurrentItem == true && currentItem != null && defaultView.CurrentItem == null) {
                    defaultView.MoveCurrentTo(currentItem);
                }
            }
            #endregion
        }

        /// <summary>
        /// Stops synchronising the selected items.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ItemsControlWithDetails_Unloaded(object sender, RoutedEventArgs e) {
            // The synchronizer is stopped and the validation subscriptions are removed. The manager
            // stays attached to the control, so the next Loaded can start it again.
            SynchronizationManager synchronizationManager = GetSynchronizationManager(this);
            if (synchronizationManager != null && synchronizationManager.IsSynchronizing) {
                synchronizationManager.StopSynchronizing();
            }

            DisconnectFromUpdates(DataContext);
            DataContextChanged -= ItemsControlWithDetails_DataContextChanged;
            if (m_connectedItems.Any()) {
                DisconnectFromItems(m_connectedItems.ToList());
            }
        }
        #endregion
        #region Selection Changed

        protected override void OnSelectionChanged(SelectionChangedEventArgs e) {
            base.OnSelectionChanged(e);

            // Scrolling happens only for a single selection, so extending a multiple selection
            // does not jump the view.
            if (SelectedItems.Count == 1) {
                ScrollIntoView(SelectedItems[0]);
            }
        }
        #endregion
        #region Items Changed

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e) {
            if (e == null) {
                throw new ArgumentNullException(nameof(e));
            }

            base.OnItemsChanged(e);

            // Item tracking is kept only when the item binding group has rules, the same condition
            // used in the Loaded handler.
            if (ItemBindingGroup != null && ItemBindingGroup.ValidationRules.Any()) {
                switch (e.Action) {
                    // A move keeps the same items, so the subscriptions stay as they are.
                    case NotifyCollectionChangedAction.Move: {
                        //does not require any sync operations
                        break;
                    }
                    case NotifyCollectionChangedAction.Add: {
                        ConnectToItems(e.NewItems);
                        break;
                    }
                    case NotifyCollectionChangedAction.Remove: {
                        DisconnectFromItems(e.OldItems);
                        break;
                    }
                    case NotifyCollectionChangedAction.Replace: {
                        DisconnectFromItems(e.OldItems);
                        ConnectToItems(e.NewItems);
                        break;
                    }
                    // A Reset carries no OldItems, so every tracked item is unsubscribed and the
                    // current Items are subscribed again.
                    case NotifyCollectionChangedAction.Reset: {
                        if (m_connectedItems.Any()) {
                            // The list is copied for the same reason as in the DataContext
                            // handler.
                            DisconnectFromItems(m_connectedItems.ToList());
                        }

                        if (Items.Any()) {
                            ConnectToItems(Items);
                        }

                        break;
                    }
                    default: {
                        // This is reached only for a value outside the five defined actions.
                        throw new UnexpectedEnumValueException("e.Action", (int)e.Action, typeof(NotifyCollectionChangedAction));
                    }
                }
            }
        }

        /// <summary>
        /// Monitors any changes to the items.
        /// </summary>
        /// <param name="items">add to the added items in the list</param>
        private void ConnectToItems(IEnumerable items) {
            // Items that do not implement INotifyPropertyChanged are neither subscribed nor
            // tracked. Validation is queued even when nothing was connected, for example with an
            // empty NewItems.
            foreach (INotifyPropertyChanged item in items.OfType<INotifyPropertyChanged>()) {
                item.PropertyChanged += Item_PropertyChanged;
                // m_connectedItems is a list, not a set. An item present twice in Items is
                // subscribed and tracked twice, and each removal undoes one of them.
                m_connectedItems.Add(item);
            }

            QueueValidation();
        }

        /// <summary>
        /// Removes the referece in the list for removed items and removes the handler.
        /// </summary>
        /// <param name="items">removed items in the list</param>
        private void DisconnectFromItems(IEnumerable items) {
            foreach (INotifyPropertyChanged item in items.OfType<INotifyPropertyChanged>()) {
                item.PropertyChanged -= Item_PropertyChanged;
                // Removes a single occurrence, matching the single subscription removed above.
                m_connectedItems.Remove(item);
            }

            QueueValidation();
        }

        /// <summary>
        /// Any notifications on changed items leads to a queue for validation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            QueueValidation();
        }
        #endregion
        #region Validation
        /// <summary>
        /// Store the status whether the validation is queued.
        /// Running validation is queued to behind the current process. 
        /// </summary>
        private bool m_validationQueued;

        /// <summary>
        /// Storage for any connected that was added to the built in binding group validation.
        /// For connecting changes that arise from each item in the items control.
        /// </summary>
        private readonly List<INotifyPropertyChanged> m_connectedItems = new List<INotifyPropertyChanged>();

        /// <summary>
        /// Calls a queued validation process to run the binding group validation.
        /// </summary>
        private void QueueValidation() {
            // Bursts of calls are coalesced: while a pass is pending, further calls add nothing.
            // Many property changes in one dispatcher turn therefore give a single validation
            // pass.
            if (m_validationQueued == false) {
                m_validationQueued = true;
                // Background priority runs after pending input and rendering work, so validation
                // sees the settled state of the items. The cast turns the method group into the
                // Delegate that BeginInvoke takes.
                Dispatcher.BeginInvoke((Action)RunValidation, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Validation running queued in the background which is initiated on the earlier method QueueValidation();
        /// </summary>
        private void RunValidation() {
            // The flag is cleared before validating, so a change raised during this pass queues
            // another pass instead of being lost.
            m_validationQueued = false;
            foreach (var item in Items) {
                // Only generated containers are validated. Items without a container, such as ones
                // virtualized out of view, are skipped until a later pass finds them realized.
                FrameworkElement container = ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                if (container != null && container.BindingGroup != null) {
                    // Runs the binding group's rules without writing any values back to the items.
                    container.BindingGroup.ValidateWithoutUpdate();
                }
            }
        }
        #endregion
        #region AutoFocusOnLoad
        [Bindable(true)]
        public bool AutoFocusOnLoad { get; set; }
        #endregion
        #region Key Down
        /// <summary>
        /// Controlling the key down shortcut events.
        /// </summary>
        /// <param name="e">key down event args</param>
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e == null) {
                throw new ArgumentNullException(nameof(e));
            }

            // Key.Add is the numeric keypad plus key. With any modifier held, it falls through to
            // the base ListBox.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None && e.Key == Key.Add) {
                // The key is marked handled even when no command runs, so it never reaches the
                // base ListBox.
                e.Handled = true;

                if (AddItemCommand != null && AddItemCommand.CanExecute(null)) {
                    AddItemCommand.Execute(null);
                }
            }
            else if (e.KeyboardDevice.Modifiers == ModifierKeys.None && e.Key == Key.Delete) {
                e.Handled = true;

                // The single-item remove takes precedence. The multi-item command runs only when
                // the single-item command is missing or refuses the selected item.
                if (RemoveItemCommand != null && RemoveItemCommand.CanExecute(SelectedItem)) {
                    RemoveItemCommand.Execute(SelectedItem);
                }
                else if (RemoveItemsCommand != null && RemoveItemsCommand.CanExecute(null)) {
                    RemoveItemsCommand.Execute(null);
                }
            }
            else if (e.Key == Key.Space || e.Key == Key.Enter || e.Key == Key.Return) {
                e.Handled = true;

                if (ExecuteItemCommand != null && ExecuteItemCommand.CanExecute(SelectedItem)) {
                    ExecuteItemCommand.Execute(SelectedItem);
                }
            }
            else {
                // Only keys not taken above reach the ListBox for its navigation and selection.
                base.OnKeyDown(e);
            }
        }
        #endregion
        #region Filter
        #region Filter Control

        private FilterControl m_partFilterControl;

        /// <summary>
        /// Setting up the filter control inside the template.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            // The direct cast throws if PART_filterControl exists but is not a FilterControl. A
            // template without the part leaves the field null.
            m_partFilterControl = (FilterControl)Template.FindName("PART_filterControl", this);
            if (m_partFilterControl != null) {
                // This covers a filter set before the template was applied; Filter_PropertyChanged
                // covers a filter set afterwards.
                m_partFilterControl.Filter = Filter;
            }
        }

        /// <summary>
        /// Sets up a filter pre key down event by selecting the textbox (preview key down) over the group toggle button.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            if (e == null) {
                throw new ArgumentNullException(nameof(e));
            }

            // Arrow and modifier keys are left to the list for navigation and shortcuts. Every
            // other key goes to the filter while the filter is active.
            if (e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.LeftShift
                && e.Key != Key.RightShift && e.Key != Key.LeftAlt && e.Key != Key.RightAlt && e.Key != Key.LeftCtrl
                && e.Key != Key.RightCtrl && IsFilterActive) {
                FilterControl.OnPreviewKeyDown(Filter, e);
                // Keyboard focus is taken back to the list after the filter gets the key, so the
                // next key also arrives here first.
                Keyboard.Focus(this);
            }

            // The base is called for every key, whether or not it was forwarded to the filter.
            base.OnPreviewKeyDown(e);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e) {
            base.OnMouseDown(e);

            // Clicking anywhere in the control, including empty space, gives it focus so the
            // shortcuts in OnKeyDown apply.
            Focus();
        }
        #endregion
        #region Group

        #region GroupProperty
        /// <summary>
        /// Dependency property for GroupProperty
        /// </summary>
        public static readonly DependencyProperty GroupPropertyProperty = DependencyProperty.Register(nameof(GroupProperty), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the Name of the Property to group by.
        /// </summary>
        public string GroupProperty {
            get {
                return (string)GetValue(GroupPropertyProperty);
            }
            set {
                SetValue(GroupPropertyProperty, value);
            }
        }
        #endregion
        #region GroupPropertyValueConverter
        /// <summary>
        /// Dependency property for GroupPropertyValueConverter
        /// </summary>
        public static readonly DependencyProperty GroupPropertyValueConverterProperty = DependencyProperty.Register(nameof(GroupPropertyValueConverter), typeof(IValueConverter), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the IValueConverter of the GroupProperty
        /// </summary>
        public IValueConverter GroupPropertyValueConverter {
            get {
                return (IValueConverter)GetValue(GroupPropertyValueConverterProperty);
            }
            set {
                SetValue(GroupPropertyValueConverterProperty, value);
            }
        }
        #endregion
        #region SetSelectedItemsGroupCommand
        /// <summary>
        /// Dependency property for SetSelectedItemsGroupCommand
        /// </summary>
        public static readonly DependencyProperty SetSelectedItemsGroupCommandProperty = DependencyProperty.Register(nameof(SetSelectedItemsGroupCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ICommand to be executed when SetSelectedItemsGroup is invoked.
        /// </summary>
        public ICommand SetSelectedItemsGroupCommand {
            get {
                return (ICommand)GetValue(SetSelectedItemsGroupCommandProperty);
            }
            set {
                SetValue(SetSelectedItemsGroupCommandProperty, value);
            }
        }
        #endregion
        #region SetSelectedItemsGroupText
        /// <summary>
        /// Dependency property for SetSelectedItemsGroupText
        /// </summary>
        public static readonly DependencyProperty SetSelectedItemsGroupTextProperty = DependencyProperty.Register(nameof(SetSelectedItemsGroupText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the text to be shown on SetSelectedItemsGroup button.
        /// </summary>
        public string SetSelectedItemsGroupText {
            get {
                return (string)GetValue(SetSelectedItemsGroupTextProperty);
            }
            set {
                SetValue(SetSelectedItemsGroupTextProperty, value);
            }
        }
        #endregion
        #region ShowSetSelectedItemsGroupText
        /// <summary>
        /// Dependency property for ShowSetSelectedItemsGroupText
        /// </summary>
        public static readonly DependencyProperty ShowSetSelectedItemsGroupTextProperty = DependencyProperty.Register(nameof(ShowSetSelectedItemsGroupText), typeof(bool), typeof(ItemsControlWithDetails), new UIPropertyMetadata(false));

        /// <summary>
        /// Gets or sets the flag whether the text should be shown on the SetSelectedItemsGroup button.
        /// </summary>
        public bool ShowSetSelectedItemsGroupText {
            get {
                return (bool)GetValue(ShowSetSelectedItemsGroupTextProperty);
            }
            set {
                SetValue(ShowSetSelectedItemsGroupTextProperty, value);
            }
        }
        #endregion
        #region SelectGroupItemsCommand
        /// <summary>
        /// Dependency property for SelectGroupItemsCommand
        /// </summary>
        public static readonly DependencyProperty SelectGroupItemsCommandProperty = DependencyProperty.Register(nameof(SelectGroupItemsCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ICommand to be executed when SelectGroupItems is invoked.
        /// </summary>
        public ICommand SelectGroupItemsCommand {
            get {
                return (ICommand)GetValue(SelectGroupItemsCommandProperty);
            }
            set {
                SetValue(SelectGroupItemsCommandProperty, value);
            }
        }
        #endregion
        #region SelectGroupItemsText
        /// <summary>
        /// Dependency property for SelectGroupItemsText
        /// </summary>
        public static readonly DependencyProperty SelectGroupItemsTextProperty = DependencyProperty.Register(nameof(SelectGroupItemsText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the text to be shown on SelectGroupItems button.
        /// </summary>
        public string SelectGroupItemsText {
            get {
                return (string)GetValue(SelectGroupItemsTextProperty);
            }
            set {
                SetValue(SelectGroupItemsTextProperty, value);
            }
        }
        #endregion
        #region DeselectGroupItemsText
        /// <summary>
        /// Dependency property for DeselectGroupItemsText
        /// </summary>
        public static readonly DependencyProperty DeselectGroupItemsTextProperty = DependencyProperty.Register(nameof(DeselectGroupItemsText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the text to be shown on DeselectGroupItems button.
        /// </summary>
        public string DeselectGroupItemsText {
            get {
                return (string)GetValue(DeselectGroupItemsTextProperty);
            }
            set {
                SetValue(DeselectGroupItemsTextProperty, value);
            }
        }
        #endregion
        #region SelectedGroups

        /// <summary>
        /// Dependency property for SelectedGroups.
        /// </summary>
        public static readonly DependencyProperty SelectedGroupsProperty = DependencyProperty.Register("SelectedGroups", typeof(IList), typeof(ItemsControlWithDetails), new PropertyMetadata(null));

        /// <summary>
        /// Gets the IList of currently selected groups.
        /// Sets the values of SelectedGroups dependency property.
        /// </summary>
        /// <param name="dependencyObject">setup a dependency on SelectedGroups.</param>
        /// <returns>getting the value of SelectedGroups if not mull</returns>
        public static IList GetSelectedGroups(DependencyObject dependencyObject) {
            if (dependencyObject == null) {
                throw new ArgumentNullException(nameof(dependencyObject));
            }

            return (IList)dependencyObject.GetValue(SelectedGroupsProperty);
        }

        /// <summary>
        /// Sets the list of SelectedGroups dependency property.
        /// </summary>
        /// <param name="dependencyObject">setup a dependency on SelectedGroups.</param>
        /// <param name="value">Set a value for the list for SelectedGroups.</param>
        public static void SetSelectedGroups(DependencyObject dependencyObject, IList value) {
            if (dependencyObject == null) {
                throw new ArgumentNullException(nameof(dependencyObject));
            }

            dependencyObject.SetValue(SelectedGroupsProperty, value);
        }
        #endregion
        #region CollapseExpandGroupCommand
        /// <summary>
        /// Dependency property of CollapseExpandGroupCommand.
        /// </summary>
        public static readonly DependencyProperty CollapseExpandGroupCommandProperty = DependencyProperty.Register(nameof(CollapseExpandGroupCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets the Command property for CollapseExpandGroup.
        /// </summary>
        public ICommand CollapseExpandGroupCommand {
            get {
                return (ICommand)GetValue(CollapseExpandGroupCommandProperty);
            }
            set {
                SetValue(CollapseExpandGroupCommandProperty, value);
            }
        }
        #endregion
        #region CollapsedGroups
        /// <summary>
        /// Dependency property of ExpandedGroups.
        /// </summary>
        public static readonly DependencyProperty ExpandedGroupsProperty = DependencyProperty.Register("ExpandedGroups", typeof(IList), typeof(ItemsControlWithDetails), new PropertyMetadata(null));

        /// <summary>
        /// Gets the list of expanded groups.
        /// </summary>
        /// <param name="dependencyObject">dependency that is provided for the listbox to get the list of expanded groups.</param>
        /// <returns>IList items that can be used to cross match if the group is expanded.</returns>
        public static IList GetExpandedGroups(DependencyObject dependencyObject) {
            if (dependencyObject == null) {
                throw new ArgumentNullException(nameof(dependencyObject));
            }

            return (IList)dependencyObject.GetValue(ExpandedGroupsProperty);
        }

        /// <summary>
        /// Sets the value of the list for expanded groups.
        /// </summary>
        /// <param name="dependencyObject">dependency of the list expanded</param>
        /// <param name="value">IList of the items for the expanded group.</param>
        public static void SetExpandedGroups(DependencyObject dependencyObject, IList value) {
            if (dependencyObject == null) {
                throw new ArgumentNullException(nameof(dependencyObject));
            }

            dependencyObject.SetValue(ExpandedGroupsProperty, value);
        }
        #endregion
        #endregion
        #region FilterProperty
        /// <summary>
        /// Dependency Property of the filter property
        /// </summary>
        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register(nameof(Filter), typeof(NameFilter), typeof(ItemsControlWithDetails), new UIPropertyMetadata((object)null, Filter_PropertyChanged));

        /// <summary>
        /// INitialises the filter with any property changes.
        /// </summary>
        public NameFilter Filter {
            get {
                return (NameFilter)GetValue(FilterProperty);
            }
            set {
                SetValue(FilterProperty, value);
            }
        }

        /// <summary>
        /// Passes a new filter on to the filter control of the template.
        /// </summary>
        /// <param name="obj">dependency object to create the property changes.</param>
        /// <param name="args">adds the new filter control settings.</param>
        private static void Filter_PropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            NameFilter newFilter = args.NewValue as NameFilter;
            ItemsControlWithDetails itemsControlWithDetails = obj as ItemsControlWithDetails;

            // Before the template is applied there is no part to update, and OnApplyTemplate
            // passes the filter on later. A null filter is passed through as well.
            if (itemsControlWithDetails != null && itemsControlWithDetails.m_partFilterControl != null) {
                itemsControlWithDetails.m_partFilterControl.Filter = newFilter;
            }
        }
        #endregion
        #region IsFilterActive

        /// <summary>
        /// API to check if the filter is on. Helps with initialisation steps whether the filter control is turned to ON.
        /// </summary>
        public bool IsFilterActive {
            get {
                bool filterActive = false;

                // Without a filter, nothing is active. Without grouping, the filter is active
                // whenever it exists.
                if (Filter != null) {
                    if (string.IsNullOrEmpty(GroupProperty)) {
                        filterActive = true;
                    }
                    else {
                        // The direct cast throws if the template's AddGroupToggleButton is not a
                        // RoundToggleButton.
                        RoundToggleButton groupSelector = (RoundToggleButton)GetTemplateChild("AddGroupToggleButton");
                        if (groupSelector != null) {
                            // With grouping, the filter is active only while the group toggle is
                            // not checked. An indeterminate (null) state counts as not checked.
                            filterActive = groupSelector.IsChecked != true;
                        }
                        else {
                            // A template without the toggle button leaves the filter active.
                            filterActive = true;
                        }
                    }
                }

                return filterActive;
            }
        }
        #endregion
        #endregion
        #region SynchronizedSelectedItems
        #region Dependency Properties
        /// <summary>
        /// Dependency property of the Synchronized SelectedItems 
        /// </summary>
        public static readonly DependencyProperty SynchronizedSelectedItems = DependencyProperty.Register(nameof(SynchronizedSelectedItems), typeof(IList), typeof(ItemsControlWithDetails), new PropertyMetadata(null, OnSynchronizedSelectedItemsChanged));
        #endregion
        #region Getter/Setter
        /// <summary>
        /// Gets the value of the SynchronizedSelectedItems Dependency.
        /// </summary>
        public static IList GetSynchronizedSelectedItems(DependencyObject dependencyObject) {
            if (dependencyObject == null) {
                throw new ArgumentNullException(nameof(dependencyObject));
            }

            return (IList)dependencyObject.GetValue(SynchronizedSelectedItems);
        }

        /// <summary>
        /// Sets the value of the SynchronizedSelectedItems Dependency.
        /// </summary>
        public static void SetSynchronizedSelectedItems(DependencyObject dependencyObject, IList value) {
            if (dependencyObject == null) {
                throw new ArgumentNullException(nameof(dependencyObject));
            }

            dependencyObject.SetValue(SynchronizedSelectedItems, value);
        }
        #endregion
        #region Synchronisation Manager

        /// <summary>
        /// Main synchronisation worker.
        /// </summary>
        private class SynchronizationManager {
            /// <summary>
            /// Multi seletion item collection synchronisation 
            /// </summary>
            private readonly Selector m_multiSelector;

            /// <summary>
            /// Synchronisation handler worker.
            /// </summary>
            private TwoListSynchronizer m_synchronizer;

            /// <summary>
            /// Setter for the multi selector of the items collection.
            /// </summary>
            /// <param name="selector">multi select on item selector</param>
            internal SynchronizationManager(Selector selector) {
                m_multiSelector = selector;
            }

            /// <summary>
            /// Starts to synchronixe the selected items.
            /// </summary>
            public void StartSynchronizingList() {
                // The bound list is read when synchronization starts, so a restart after Unloaded
                // uses whatever list is bound at that moment. A null list leaves m_synchronizer
                // null and IsSynchronizing false.
                IList targetList = GetSynchronizedSelectedItems(m_multiSelector);
                if (targetList != null) {
                    m_synchronizer = new TwoListSynchronizer(GetSelectedItemsCollection(m_multiSelector), targetList);
                    m_synchronizer.StartSynchronizing();
                }
            }

            /// <summary>
            /// Stops the synchronisation of items and sets the synchronised items collection to null
            /// </summary>
            public void StopSynchronizing() {
                // This does nothing when not synchronizing. Clearing the field is what makes
                // IsSynchronizing false, which lets Loaded start synchronization again.
                if (m_synchronizer != null) {
                    m_synchronizer.StopSynchronizing();
                    m_synchronizer = null;
                }
            }

            /// <summary>
            /// Getter that returns true/false depending whether the syncronisation process has been initiatied.
            /// </summary>
            public bool IsSynchronizing {
                get {
                    return m_synchronizer != null;
                }
            }

            /// <summary>
            /// Item collection that contains synchronised selection of items from the control.
            /// </summary>
            /// <param name="selector">multi selector for items to check.</param>
            /// <returns>returns collection of items that could have a selection.</returns>
            private static IList GetSelectedItemsCollection(Selector selector) {
                // MultiSelector is tested first. This control is a ListBox, so the second branch
                // applies to it. Any other selector throws when synchronization starts.
                if (selector is MultiSelector multiSelector) {
                    return multiSelector.SelectedItems;
                }
                if (selector is ListBox listBox) {
                    return listBox.SelectedItems;
                }
                throw new InvalidOperationException("Target object has no SelectedItems property to bind.");
            }
        }
        #endregion
        #region Two List Synchroniser

        /// <summary>
        /// Keeps two lists holding the same items, with changes flowing in both directions. The
        /// master list is the control's selected items, and the target is the list bound to
        /// SynchronizedSelectedItems.
        /// </summary>
        private class TwoListSynchronizer : IWeakEventListener {

            /// <summary>
            /// Default converter placeholder
            /// </summary>
            private static readonly IListItemConverter s_defaultConverter = new DoNothingListItemConverter();

            private readonly IList m_masterList;
            private readonly IListItemConverter m_masterTargetConverter;
            private readonly IList m_targetList;

            /// <summary>
            /// The bound list's items are first added to the master list, which is the control's
            /// selected items, so they become selected. StartSynchronizing then rewrites the bound
            /// list from that selection. A null or empty bound list adds nothing.
            /// </summary>
            private TwoListSynchronizer(IList masterList, IList targetList, IListItemConverter masterTargetConverter) {
                m_masterList = masterList;
                m_targetList = targetList;
                m_masterTargetConverter = masterTargetConverter;

                if (m_targetList != null && m_targetList.Count > 0) {
                    foreach (var item in m_targetList) {
                        m_masterList.Add(ConvertFromTargetToMaster(item));
                    }
                }
            }

            public TwoListSynchronizer(IList masterList, IList targetList) : this(masterList, targetList, s_defaultConverter) {
            }

            public void StartSynchronizing() {
                // Listeners are attached before the initial copy. The copy suppresses the
                // destination's own listener while writing, so only later edits are propagated.
                ListenForChangeEvents(m_masterList);
                ListenForChangeEvents(m_targetList);

                // we always update the target list from the master list in the first instance
                SetListValuesFromSource(m_masterList, m_targetList, ConvertFromMasterToTarget);

                // Then test to see if master list and target list are actually the same. This means
                // the source list had items in it and could mean that the target list needs updating
                // from the master list.
                if (!TargetAndMasterCollectionsAreEqual()) {
                    // With the identity converter, this branch runs only when the target list did
                    // not keep the copied items in the same order. The master is then rebuilt from
                    // what the target actually holds.
                    SetListValuesFromSource(m_targetList, m_masterList, ConvertFromTargetToMaster);
                }
            }

            public void StopSynchronizing() {
                StopListeningForChangeEvents(m_masterList);
                StopListeningForChangeEvents(m_targetList);
            }

            /// <summary>
            /// Returning true tells the weak event manager that the event was handled. Weak
            /// listening means the lists' events do not keep this synchronizer alive; the
            /// SynchronizationManager holds the strong reference to it.
            /// </summary>
            public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e) {
                HandleCollectionChanged(sender as IList, e as NotifyCollectionChangedEventArgs);
                return true;
            }

            private void ListenForChangeEvents(IList list) {
                if (list is INotifyCollectionChanged) {
                    CollectionChangedEventManager.AddListener((INotifyCollectionChanged)list, this);
                }
            }

            private void StopListeningForChangeEvents(IList list) {
                if (list is INotifyCollectionChanged) {
                    CollectionChangedEventManager.RemoveListener((INotifyCollectionChanged)list, this);
                }
            }

            /// <summary>
            /// Each new item goes to NewStartingIndex plus its offset, and a position past the end
            /// is appended instead. Example: a list of 3 receiving 2 items at start index 5 gets
            /// both appended, while start index 1 inserts them at 1 and 2. An index equal to Count
            /// is a valid Insert at the end.
            /// </summary>
            private void AddItems(IList list, NotifyCollectionChangedEventArgs e, Converter<object, object> converter) {
                int newItemsCount = e.NewItems.Count;
                for (int index = 0; index < newItemsCount; index++) {
                    int targetInsertIndex = e.NewStartingIndex + index;
                    if (targetInsertIndex > list.Count) {
                        list.Add(converter(e.NewItems[index]));
                    }
                    else {
                        list.Insert(targetInsertIndex, converter(e.NewItems[index]));
                    }
                }
            }

            /// <summary>
            /// A move is carried out by removing the old items and inserting the new ones again at
            /// NewStartingIndex.
            /// </summary>
            private void MoveItems(IList list, NotifyCollectionChangedEventArgs e, Converter<object, object> converter) {
                RemoveItems(list, e, converter);
                AddItems(list, e, converter);
            }

            /// <summary>
            /// Items are matched by value, not by OldStartingIndex, and items the list does not
            /// hold are skipped.
            /// </summary>
            private void RemoveItems(IList list, NotifyCollectionChangedEventArgs e, Converter<object, object> converter) {
                if (e.OldItems != null) {
                    foreach (object item in e.OldItems) {
                        if (list.Contains(item)) {
                            list.Remove(item);
                        }
                    }
                }
            }

            /// <summary>
            /// This works like a move: the old items are removed by value and the new ones inserted
            /// at NewStartingIndex.
            /// </summary>
            private void ReplaceItems(IList list, NotifyCollectionChangedEventArgs e, Converter<object, object> converter) {
                RemoveItems(list, e, converter);
                AddItems(list, e, converter);
            }

            /// <summary>
            /// Converts a Source to Master if a master target convert is setup. Else will return as source.
            /// </summary>
            /// <param name="masterListItem">source convert from</param>
            /// <returns>if no master target item is found return source else convert source to master</returns>
            private object ConvertFromMasterToTarget(object masterListItem) {
                if (m_masterTargetConverter != null) {
                    return m_masterTargetConverter.Convert(masterListItem);
                }
                return masterListItem;
            }

            /// <summary>
            /// Converts a target to Master is a master target convert is setup. Else will return as target.
            /// </summary>
            /// <param name="targetListItem">target to convert from.</param>
            /// <returns>if no mater target item is found return source else convert source to master</returns>
            private object ConvertFromTargetToMaster(object targetListItem) {
                if (m_masterTargetConverter != null) {
                    return m_masterTargetConverter.ConvertBack(targetListItem);
                }
                return targetListItem;
            }

            /// <summary>
            /// This is static, so the set is shared by every synchronizer of every control. It
            /// holds the lists that are currently pushing a change across.
            /// </summary>
            private static readonly List<IList> s_listsNotifyingChanges = new List<IList>();

            private void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
                IList sourceList = sender as IList;

                // A change is forwarded only when the opposite list is not itself pushing a
                // change. While list A writes into list B, A sits in the shared set. An echo
                // raised by B would have A as its destination, so it is dropped instead of being
                // copied back into A and looping.
                IList destinationList = sourceList == m_masterList ? m_targetList : m_masterList;
                if (!s_listsNotifyingChanges.Contains(destinationList)) {
                    s_listsNotifyingChanges.Add(sourceList);
                    try {
                        switch (e.Action) {
                            case NotifyCollectionChangedAction.Add: {
                                PerformActionOnAllLists(AddItems, sourceList, e);
                                break;
                            }
                            case NotifyCollectionChangedAction.Move: {
                                PerformActionOnAllLists(MoveItems, sourceList, e);
                                break;
                            }
                            case NotifyCollectionChangedAction.Remove: {
                                PerformActionOnAllLists(RemoveItems, sourceList, e);
                                break;
                            }
                            case NotifyCollectionChangedAction.Replace: {
                                PerformActionOnAllLists(ReplaceItems, sourceList, e);
                                break;
                            }
                            case NotifyCollectionChangedAction.Reset: {
                                UpdateListsFromSource(sourceList);
                                break;
                            }
                        }
                    }
                    finally {
                        // The entry is removed in finally, so a list whose propagation throws is
                        // not left marked. Otherwise every later change coming from the other side
                        // would be blocked.
                        s_listsNotifyingChanges.Remove(sourceList);
                    }
                }
            }
            private void PerformActionOnAllLists(ChangeListAction action, IList sourceList, NotifyCollectionChangedEventArgs collectionChangedArgs) {
                // Changes from the master reach the target through Convert. Changes from the
                // target reach the master through ConvertBack.
                if (sourceList == m_masterList) {
                    PerformActionOnList(m_targetList, action, collectionChangedArgs, ConvertFromMasterToTarget);
                }
                else {
                    PerformActionOnList(m_masterList, action, collectionChangedArgs, ConvertFromTargetToMaster);
                }
            }

            private void PerformActionOnList(IList list, ChangeListAction action, NotifyCollectionChangedEventArgs collectionChangedArgs, Converter<object, object> converter) {
                // The destination's listener is detached while it is written, so the
                // CollectionChanged raised by this write does not come back here as a new change.
                // It is attached again afterwards.
                StopListeningForChangeEvents(list);
                action(list, collectionChangedArgs, converter);
                ListenForChangeEvents(list);
            }
            private void SetListValuesFromSource(IList sourceList, IList targetList, Converter<object, object> converter) {
                // This uses the same detach, write, reattach pattern as single changes. The
                // destination is cleared and refilled in source order, so an empty source leaves
                // it empty.
                StopListeningForChangeEvents(targetList);
                targetList.Clear();
                foreach (var item in sourceList) {
                    targetList.Add(converter(item));
                }
                ListenForChangeEvents(targetList);
            }

            private bool TargetAndMasterCollectionsAreEqual() {
                // The comparison is order-sensitive: master [A, B] and target [B, A] compare
                // unequal. Target items are converted back into master form before comparing.
                return m_masterList.Cast<object>().SequenceEqual(m_targetList.Cast<object>().Select(item => ConvertFromTargetToMaster(item)));
            }

            /// <summary>
            /// A Reset carries no item lists, so the other side is rebuilt in full from the list
            /// that was reset.
            /// </summary>
            private void UpdateListsFromSource(IList sourceList) {
                if (sourceList == m_masterList) {
                    SetListValuesFromSource(m_masterList, m_targetList, ConvertFromMasterToTarget);
                }
                else {
                    SetListValuesFromSource(m_targetList, m_masterList, ConvertFromTargetToMaster);
                }
            }

            private class DoNothingListItemConverter : IListItemConverter {
                public object Convert(object masterListItem) {
                    return masterListItem;
                }

                public object ConvertBack(object targetListItem) {
                    return targetListItem;
                }
            }

            private delegate void ChangeListAction(IList list, NotifyCollectionChangedEventArgs e, Converter<object, object> converter);
        }
        #endregion
        #endregion
        #region AttachedProperty SynchronizationManager
        /// <summary>
        /// Registering for a dependency setter/getter for SynchronizationManager Dependency Property.
        /// </summary>
        private static readonly DependencyProperty SynchronizationManagerProperty = DependencyProperty.RegisterAttached(nameof(SynchronizationManager), typeof(SynchronizationManager), typeof(ItemsControlWithDetails), new PropertyMetadata(null));

        /// <summary>
        /// Getter for the Synchronization Manager 
        /// </summary>
        /// <param name="dependencyObject">Synchronization Manager Dependency</param>
        /// <returns></returns>
        private static SynchronizationManager GetSynchronizationManager(DependencyObject dependencyObject) {
            return (SynchronizationManager)dependencyObject.GetValue(SynchronizationManagerProperty);
        }

        /// <summary>
        /// Setter for the Synchronization Manager
        /// </summary>
        /// <param name="dependencyObject">Synchronization Manager Dependency</param>
        /// <param name="value">Synchronization Manager</param>
        private static void SetSynchronizationManager(DependencyObject dependencyObject, SynchronizationManager value) {
            dependencyObject.SetValue(SynchronizationManagerProperty, value);
        }

        /// <summary>
        /// Initiates the main synchronisation manager.
        /// </summary>
        /// <param name="dependencyObject">Synchronization Manager Dependency</param>
        /// <param name="e">E is a dependency property changed event args. If the value has changed the properties on dependency will be setup for 
        /// synchronisation. This includes setting the selectorSelector and the centralised Synchronisation</param>
        private static void OnSynchronizedSelectedItemsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e) {
            // Changing the bound list stops and discards the old manager, so a fresh manager is
            // bound to the new list below.
            if (e.OldValue != null) {
                var existingManger = GetSynchronizationManager(dependencyObject);
                if (existingManger != null) {
                    existingManger.StopSynchronizing();
                    SetSynchronizationManager(dependencyObject, null);
                }
            }

            var newList = e.NewValue as IList;
            var selectorSelector = dependencyObject as Selector;

            // A null list, or a target that is not a Selector, leaves the control without a
            // manager and without synchronization.
            if (newList != null && selectorSelector != null) {
                var manager = GetSynchronizationManager(dependencyObject);
                if (manager == null) {
                    manager = new SynchronizationManager(selectorSelector);
                    SetSynchronizationManager(dependencyObject, manager);
                }

                // If the control is not loaded yet, the Loaded handler starts synchronization
                // instead. Unlike that path, the current selection is not cleared here. Already
                // selected items stay selected next to the ones copied in from the new list, and
                // the new list is then rewritten from that combined selection. Example: with A
                // selected and a new list [B], both A and B end up selected and the list becomes
                // [A, B] in SelectedItems order.
                if (selectorSelector.IsLoaded && manager.IsSynchronizing == false) {
                    manager.StartSynchronizingList();
                }
            }
        }
        #endregion
        #region ToolBar Stuffs

        #region ToolBarVisibility

        /// <summary>
        /// Dependency property for the ToolBarVisibility property.
        /// </summary>
        public static readonly DependencyProperty ToolBarVisibilityProperty = DependencyProperty.Register(nameof(ToolBarVisibility), typeof(Visibility), typeof(ItemsControlWithDetails), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Gets or sets the ToolBarVisibility property.  This dependency property indicates the visibility of the tool bar.
        /// </summary>
        public Visibility ToolBarVisibility {
            get {
                return (Visibility)GetValue(ToolBarVisibilityProperty);
            }
            set {
                SetValue(ToolBarVisibilityProperty, value);
            }
        }
        #endregion
        #region ToolBarBorderThickness

        /// <summary>
        /// Dependency property for the ToolBarBorderThickness property.
        /// </summary>
        public static readonly DependencyProperty ToolBarBorderThicknessProperty = DependencyProperty.Register(nameof(ToolBarBorderThickness), typeof(Thickness), typeof(ItemsControlWithDetails), new PropertyMetadata(new Thickness(0, 1, 0, 1)));

        /// <summary>
        /// Gets or sets the ToolBarBorderThickness property.  This dependency property indicates the thickness of the tool bar border.
        /// </summary>
        public Thickness ToolBarBorderThickness {
            get {
                return (Thickness)GetValue(ToolBarBorderThicknessProperty);
            }
            set {
                SetValue(ToolBarBorderThicknessProperty, value);
            }
        }
        #endregion

        #region ToolBarBorderBrush

        /// <summary>
        /// Dependency property for the ToolBarBorderBrush property.
        /// </summary>
        public static readonly DependencyProperty ToolBarBorderBrushProperty = DependencyProperty.Register(nameof(ToolBarBorderBrush), typeof(Brush), typeof(ItemsControlWithDetails), new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ToolBarBorderBrush property.  This dependency property indicates the brush of the tool bar border.
        /// </summary>
        public Brush ToolBarBorderBrush {
            get {
                return (Brush)GetValue(ToolBarBorderBrushProperty);
            }
            set {
                SetValue(ToolBarBorderBrushProperty, value);
            }
        }
        #endregion
        #region ToolBarCustomBrush

        /// <summary>
        /// Dependency property for the ToolBarBackgroundBrush property.
        /// </summary>
        public static readonly DependencyProperty ToolBarBackgroundBrushProperty = DependencyProperty.Register(nameof(ToolBarBackgroundBrush), typeof(Brush), typeof(ItemsControlWithDetails), new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ToolBarBackgroundBrush property.  This dependency property indicates the brush of the tool bar background.
        /// </summary>
        public Brush ToolBarBackgroundBrush {
            get {
                return (Brush)GetValue(ToolBarBackgroundBrushProperty);
            }
            set {
                SetValue(ToolBarBackgroundBrushProperty, value);
            }
        }
        #endregion
        #region ToolBarCustomArea

        /// <summary>
        /// Dependency property for the ToolBarCustomArea property.
        /// </summary>
        public static readonly DependencyProperty ToolBarCustomAreaProperty = DependencyProperty.Register(nameof(ToolBarCustomArea), typeof(ControlTemplate), typeof(ItemsControlWithDetails), new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ToolBarCustomArea property. 
        /// </summary>
        public ControlTemplate ToolBarCustomArea {
            get {
                return (ControlTemplate)GetValue(ToolBarCustomAreaProperty);
            }
            set {
                SetValue(ToolBarCustomAreaProperty, value);
            }
        }
        #endregion

        #region AddItemCommand

        /// <summary>
        /// Dependency property for the AddItemCommand property.
        /// </summary>
        public static readonly DependencyProperty AddItemCommandProperty = DependencyProperty.Register(nameof(AddItemCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the AddItemCommand property. 
        /// Command to be performed as the add operation.
        /// </summary>
        public ICommand AddItemCommand {
            get {
                return (ICommand)GetValue(AddItemCommandProperty);
            }
            set {
                SetValue(AddItemCommandProperty, value);
            }
        }
        #endregion

        #region AddItemText

        /// <summary>
        /// Dependency property for the AddItemText property.
        /// </summary>
        public static readonly DependencyProperty AddItemTextProperty = DependencyProperty.Register(nameof(AddItemText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the AddItemText property. 
        /// Text to be shown on the Add button
        /// </summary>
        public string AddItemText {
            get {
                return (string)GetValue(AddItemTextProperty);
            }
            set {
                SetValue(AddItemTextProperty, value);
            }
        }
        #endregion
        #region ShowAddItemText

        /// <summary>
        /// Dependency property for the ShowAddItemText property.
        /// </summary>
        public static readonly DependencyProperty ShowAddItemTextProperty = DependencyProperty.Register(nameof(ShowAddItemText), typeof(bool), typeof(ItemsControlWithDetails), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets the ShowAddItemText property. 
        /// indicator to turn the Add button text on or off.
        /// </summary>
        public bool ShowAddItemText {
            get {
                return (bool)GetValue(ShowAddItemTextProperty);
            }
            set {
                SetValue(ShowAddItemTextProperty, value);
            }
        }
        #endregion

        #region DeleteItemCommand

        /// <summary>
        /// Dependency property for the DeleteItemCommand property.
        /// </summary>
        [Obsolete("Use RemoveItemCommandProperty instead", true)]
        public static readonly DependencyProperty DeleteItemCommandProperty = DependencyProperty.Register(nameof(DeleteItemCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the DeleteItemCommand property. 
        /// Command to be performed as the Delete operation.
        /// </summary>
        [Obsolete("Use RemoveItemCommand instead", true)]
        public ICommand DeleteItemCommand {
            // Marked obsolete as an error, so any use of this member fails to compile;
            // RemoveItemCommand takes its place.
            get {
                return (ICommand)GetValue(DeleteItemCommandProperty);
            }
            set {
                SetValue(DeleteItemCommandProperty, value);
            }
        }
        #endregion
        #region DeleteItemText

        /// <summary>
        /// Dependency property for the DeleteItemText property.
        /// </summary>
        [Obsolete("Use RemoveItemTextProperty instead", true)]
        public static readonly DependencyProperty DeleteItemTextProperty = DependencyProperty.Register(nameof(DeleteItemText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the DeleteItemText property. 
        /// Text to be shown on the Delete button.
        /// </summary>
        [Obsolete("Use RemoveItemText instead", true)]
        public string DeleteItemText {
            get {
                return (string)GetValue(DeleteItemTextProperty);
            }
            set {
                SetValue(DeleteItemTextProperty, value);
            }
        }
        #endregion
        #region ShowDeleteItemText

        /// <summary>
        /// Dependency property for the ShowDeleteItemText property.
        /// </summary>
        [Obsolete("Use ShowRemoveItemTextProperty instead", true)]
        public static readonly DependencyProperty ShowDeleteItemTextProperty = DependencyProperty.Register(nameof(ShowDeleteItemText), typeof(bool), typeof(ItemsControlWithDetails), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets the ShowDeleteItemText property. 
        /// indicator to turn the Delete button text on or off.
        /// </summary>
        [Obsolete("Use ShowRemoveItemText instead", true)]
        public bool ShowDeleteItemText {
            get {
                return (bool)GetValue(ShowDeleteItemTextProperty);
            }
            set {
                SetValue(ShowDeleteItemTextProperty, value);
            }
        }
        #endregion

        #region RemoveItemCommand

        /// <summary>
        /// Dependency property for the RemoveItemCommand property.
        /// </summary>
        public static readonly DependencyProperty RemoveItemCommandProperty = DependencyProperty.Register(nameof(RemoveItemCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the RemoveItemCommand property. 
        /// Command to be performed as the Delete operation.
        /// </summary>
        public ICommand RemoveItemCommand {
            get {
                return (ICommand)GetValue(RemoveItemCommandProperty);
            }
            set {
                SetValue(RemoveItemCommandProperty, value);
            }
        }
        #endregion
        #region RemoveItemText

        /// <summary>
        /// Dependency property for the RemoveItemText property.
        /// </summary>
        public static readonly DependencyProperty RemoveItemTextProperty = DependencyProperty.Register(nameof(RemoveItemText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the RemoveItemText property. 
        /// Text to be shown on the Delete button.
        /// </summary>
        public string RemoveItemText {
            get {
                return (string)GetValue(RemoveItemTextProperty);
            }
            set {
                SetValue(RemoveItemTextProperty, value);
            }
        }
        #endregion
        #region ShowRemoveItemText

        /// <summary>
        /// Dependency property for the ShowRemoveItemText property.
        /// </summary>
        public static readonly DependencyProperty ShowRemoveItemTextProperty = DependencyProperty.Register(nameof(ShowRemoveItemText), typeof(bool), typeof(ItemsControlWithDetails), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets the ShowRemoveItemText property. 
        /// indicator to turn the Delete button text on or off.
        /// </summary>
        public bool ShowRemoveItemText {
            get {
                return (bool)GetValue(ShowRemoveItemTextProperty);
            }
            set {
                SetValue(ShowRemoveItemTextProperty, value);
            }
        }
        #endregion

        #region RemoveItemsCommand

        /// <summary>
        /// Dependency property for the RemoveItemsCommand property.
        /// </summary>
        public static readonly DependencyProperty RemoveItemsCommandProperty = DependencyProperty.Register(nameof(RemoveItemsCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the RemoveItemsCommand property. 
        /// Command to be performed as the Delete operation on several items.
        /// </summary>
        public ICommand RemoveItemsCommand {
            get {
                return (ICommand)GetValue(RemoveItemsCommandProperty);
            }
            set {
                SetValue(RemoveItemsCommandProperty, value);
            }
        }
        #endregion
        #region RemoveItemsText

        /// <summary>
        /// Dependency property for the RemoveItemsText property.
        /// </summary>
        public static readonly DependencyProperty RemoveItemsTextProperty = DependencyProperty.Register(nameof(RemoveItemsText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the RemoveItemsText property. 
        /// Text to be shown on the Delete button.
        /// </summary>
        public string RemoveItemsText {
            get {
                return (string)GetValue(RemoveItemsTextProperty);
            }
            set {
                SetValue(RemoveItemsTextProperty, value);
            }
        }
        #endregion
        #region ShowRemoveItemsText

        /// <summary>
        /// Dependency property for the ShowRemoveItemsText property.
        /// </summary>
        public static readonly DependencyProperty ShowRemoveItemsTextProperty = DependencyProperty.Register(nameof(ShowRemoveItemsText), typeof(bool), typeof(ItemsControlWithDetails), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets the ShowRemoveItemsText property. 
        /// indicator to turn the Delete command button text on or off.
        /// </summary>
        public bool ShowRemoveItemsText {
            get {
                return (bool)GetValue(ShowRemoveItemsTextProperty);
            }
            set {
                SetValue(ShowRemoveItemsTextProperty, value);
            }
        }
        #endregion

        #region ExecuteItemCommand

        /// <summary>
        /// Dependency property for the ExecuteItemCommand property.
        /// </summary>
        public static readonly DependencyProperty ExecuteItemCommandProperty = DependencyProperty.Register(nameof(ExecuteItemCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ExecuteItemCommand property. 
        /// Command to be performed as the execute operation.
        /// </summary>
        public ICommand ExecuteItemCommand {
            get {
                return (ICommand)GetValue(ExecuteItemCommandProperty);
            }
            set {
                SetValue(ExecuteItemCommandProperty, value);
            }
        }
        #endregion
        #region ImportItemCommand

        /// <summary>
        /// Dependency property for the ImportItemCommand property.
        /// </summary>
        public static readonly DependencyProperty ImportItemCommandProperty = DependencyProperty.Register(nameof(ImportItemCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ImportItemCommand property. 
        /// Command to be performed as the Import operation.
        /// </summary>
        public ICommand ImportItemCommand {
            get {
                return (ICommand)GetValue(ImportItemCommandProperty);
            }
            set {
                SetValue(ImportItemCommandProperty, value);
            }
        }
        #endregion
        #region ImportItemText

        /// <summary>
        /// Dependency property for the ImportItemText property.
        /// </summary>
        public static readonly DependencyProperty ImportItemTextProperty = DependencyProperty.Register(nameof(ImportItemText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ImportItemText property. 
        /// Text to be shown on the Import button.
        /// </summary>
        public string ImportItemText {
            get {
                return (string)GetValue(ImportItemTextProperty);
            }
            set {
                SetValue(ImportItemTextProperty, value);
            }
        }
        #endregion
        #region ShowImportItemText

        /// <summary>
        /// Dependency property for the ShowImportItemText property.
        /// </summary>
        public static readonly DependencyProperty ShowImportItemTextProperty = DependencyProperty.Register(nameof(ShowImportItemText), typeof(bool), typeof(ItemsControlWithDetails), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets the ShowImportItemTextProperty property. 
        /// indicator to turn the Import button text on or off.
        /// </summary>
        public bool ShowImportItemText {
            get {
                return (bool)GetValue(ShowImportItemTextProperty);
            }
            set {
                SetValue(ShowImportItemTextProperty, value);
            }
        }
        #endregion

        #region ExportItemsCommand

        /// <summary>
        /// Dependency property for the ExportItemsCommand property.
        /// </summary>
        public static readonly DependencyProperty ExportItemsCommandProperty = DependencyProperty.Register(nameof(ExportItemsCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ExportItemsCommand property. 
        /// Command to be performed as the Export operation.
        /// </summary>
        public ICommand ExportItemsCommand {
            get {
                return (ICommand)GetValue(ExportItemsCommandProperty);
            }
            set {
                SetValue(ExportItemsCommandProperty, value);
            }
        }
        #endregion
        #region ExportItemsText

        /// <summary>
        /// Dependency property for the ExportItemsText property.
        /// </summary>
        public static readonly DependencyProperty ExportItemsTextProperty = DependencyProperty.Register(nameof(ExportItemsText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the ExportItemsText property. 
        /// Text to be shown on the Export button.
        /// </summary>
        public string ExportItemsText {
            get {
                return (string)GetValue(ExportItemsTextProperty);
            }
            set {
                SetValue(ExportItemsTextProperty, value);
            }
        }
        #endregion
        #region ShowExportItemsText

        /// <summary>
        /// Dependency property for the ShowExportItemsText property.
        /// </summary>
        public static readonly DependencyProperty ShowExportItemsTextProperty = DependencyProperty.Register(nameof(ShowExportItemsText), typeof(bool), typeof(ItemsControlWithDetails), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets the ShowExportItemsText property. 
        /// indicator to turn the Export button text on or off.
        /// </summary>
        public bool ShowExportItemsText {
            get {
                return (bool)GetValue(ShowExportItemsTextProperty);
            }
            set {
                SetValue(ShowExportItemsTextProperty, value);
            }
        }
        #endregion

        #region MoveItemUpCommand

        /// <summary>
        /// Dependency property for the MoveItemCommand property.
        /// </summary>
        public static readonly DependencyProperty MoveItemUpCommandProperty = DependencyProperty.Register(nameof(MoveItemUpCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the MoveItemUpCommand property. 
        /// Command to be performed as the Move Up operation.
        /// </summary>
        public ICommand MoveItemUpCommand {
            get {
                return (ICommand)GetValue(MoveItemUpCommandProperty);
            }
            set {
                SetValue(MoveItemUpCommandProperty, value);
            }
        }
        #endregion
        #region MoveItemUpText

        /// <summary>
        /// Dependency property for the MoveItemUpText property.
        /// </summary>
        public static readonly DependencyProperty MoveItemUpTextProperty = DependencyProperty.Register(nameof(MoveItemUpText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the MoveItemUpText property. 
        /// Text to be shown on the Move button.
        /// </summary>
        public string MoveItemUpText {
            get {
                return (string)GetValue(MoveItemUpTextProperty);
            }
            set {
                SetValue(MoveItemUpTextProperty, value);
            }
        }
        #endregion
        #region ShowMoveItemUpText

        /// <summary>
        /// Dependency property for the showmoveitemUpText property.
        /// </summary>
        public static readonly DependencyProperty ShowMoveItemUpTextProperty = DependencyProperty.Register(nameof(ShowMoveItemUpText), typeof(bool), typeof(ItemsControlWithDetails), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets the ShowMoveItemUpText property. 
        /// indicator to turn the Move Up button text on or off.
        /// </summary>
        public bool ShowMoveItemUpText {
            get {
                return (bool)GetValue(ShowMoveItemUpTextProperty);
            }
            set {
                SetValue(ShowMoveItemUpTextProperty, value);
            }
        }
        #endregion

        #region MoveItemDownCommand

        /// <summary>
        /// Dependency property for the MoveItemDownCommand property.
        /// </summary>
        public static readonly DependencyProperty MoveItemDownCommandProperty = DependencyProperty.Register(nameof(MoveItemDownCommand), typeof(ICommand), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the MoveItemDownCommand property. 
        /// Command to be performed as the Move Down operation.
        /// </summary>
        public ICommand MoveItemDownCommand {
            get {
                return (ICommand)GetValue(MoveItemDownCommandProperty);
            }
            set {
                SetValue(MoveItemDownCommandProperty, value);
            }
        }
        #endregion
        #region MoveItemDownText

        /// <summary>
        /// Dependency property for the MoveItemDownText property.
        /// </summary>
        public static readonly DependencyProperty MoveItemDownTextProperty = DependencyProperty.Register(nameof(MoveItemDownText), typeof(string), typeof(ItemsControlWithDetails), new UIPropertyMetadata(null));

        /// <summary>
        /// Gets or sets the MoveItemDownText property. 
        /// Text to be shown on the Move Down button.
        /// </summary>
        public string MoveItemDownText {
            get {
                return (string)GetValue(MoveItemDownTextProperty);
            }
            set {
                SetValue(MoveItemDownTextProperty, value);
            }
        }
        #endregion
        #region ShowMoveDownItemText

        /// <summary>
        /// Dependency property for the showmoveitemDownText property.
        /// </summary>
        public static readonly DependencyProperty ShowMoveItemDownTextProperty = DependencyProperty.Register(nameof(ShowMoveItemDownText), typeof(bool), typeof(ItemsControlWithDetails), new UIPropertyMetadata(true));

        /// <summary>
        /// Gets or sets the ShowMoveItemDownText property. 
        /// indicator to turn the Move Down button text on or off.
        /// </summary>
        public bool ShowMoveItemDownText {
            get {
                return (bool)GetValue(ShowMoveItemDownTextProperty);
            }
            set {
                SetValue(ShowMoveItemDownTextProperty, value);
            }
        }
        #endregion

        #region Depricated

        /// <summary>
        /// Dependency property for the SeparatorHeight property.
        /// </summary>
        [Obsolete("Use ToolBarBorderThicknessProperty instead", true)]
        public static readonly DependencyProperty SeparatorHeightProperty = DependencyProperty.Register(nameof(SeparatorHeight), typeof(double), typeof(ItemsControlWithDetails), new UIPropertyMetadata(1.0));

        /// <summary>
        /// Gets or sets the SeparatorHeight property. 
        /// This dependency property indicates the height of the separator.
        /// </summary>
        [Obsolete("Use ToolBarBorderThickness instead", true)]
        public double SeparatorHeight {
            // Marked obsolete as an error, so any use of this member fails to compile;
            // ToolBarBorderThickness takes its place.
            get {
                return (double)GetValue(SeparatorHeightProperty);
            }
            set {
                SetValue(SeparatorHeightProperty, value);
                // The obsolete height is mapped to a bottom-only border. For example, 2.0 gives
                // Thickness(0, 0, 0, 2), replacing the default top and bottom lines of (0, 1, 0,
                // 1).
                SetValue(ToolBarBorderThicknessProperty, new Thickness(0, 0, 0, value));
            }
        }
        #endregion
        #endregion
    }
}
