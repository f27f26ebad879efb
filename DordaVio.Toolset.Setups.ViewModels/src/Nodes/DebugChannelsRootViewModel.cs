using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.ViewModels.Nodes;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    /// <summary>
    /// Provides data binding and state for <see cref="Setups.Nodes.DebugChannelsNode"/>.
    /// </summary>
    [DefaultView(typeof(DebugChannelsNodeView))]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class DebugChannelsRootViewModel : ViewModelBase, IRootViewModel
    {
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "navigator")]
        public DebugChannelsRootViewModel(ISetupNavigator navigator, SetupElement element)
            : base(element.FindSetupNode<Setups.Nodes.DebugChannelsNode>())
        {
            DebugChannelViewModel channelViewModel;

            if (navigator == null)
            {
                throw new ArgumentNullException("navigator");
            }
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // The base constructor resolved the DebugChannelsNode from the element, so
            // SetupElement is that node.
            Node = (Setups.Nodes.DebugChannelsNode)SetupElement;

            // Initialize data binding
            DebugChannels = new CollectionViewModel<Setups.Nodes.DebugChannelsNode, DebugChannel, DebugChannelViewModel>(Node, Node.Channels, (node, channel) => new DebugChannelViewModel(channel), viewModel => viewModel.Channel);

            // Initialize data view for channels and set custom sort
            m_channelsView = CollectionViewSource.GetDefaultView(DebugChannels.Items);
            ((ListCollectionView)m_channelsView).CustomSort = s_channelComparer;

            // Initialize data view for debug nodes
            DebugNodes = (from item in Node.Setup.SetupNodes where item.SupportsDebug && item.IsEnabled orderby item.Name select new DebugSetupNodeViewModel(item, this)).ToList();

            // Initialize data view for debug nodes
            m_debugNodesView = CollectionViewSource.GetDefaultView(DebugNodes);

            // Preselect channel or setup node in the left and right panel views
            if (element.GetAncestors(includeSelf: true).OfType<Setups.Nodes.DebugChannelsNode>().Any())
            {
                // Preselects the channel only when the element is itself one of this node's
                // channels; otherwise nothing is selected.
                channelViewModel = DebugChannels.Items.FirstOrDefault(item => item.Channel == element);
                if (channelViewModel != null)
                {
                    DebugChannels.SelectedItems.Add(channelViewModel);
                    // Moving the view's current item keeps the list's current position in step
                    // with the selection.
                    m_channelsView.MoveCurrentTo(channelViewModel);
                }
            }
            else
            {
                // With includeSelf true, the element itself counts when it is a setup node;
                // otherwise its nearest setup node ancestor is used.
                var node = element.GetAncestors(includeSelf: true).OfType<SetupNode>().FirstOrDefault();
                if (node != null)
                {
                    DebugSetupNodeViewModel vm = DebugNodes.FirstOrDefault(item => item.Node == node);
                    // Nodes that are disabled or not debug-capable are absent from DebugNodes, so
                    // no preselection happens for them.
                    if (vm != null)
                    {
                        m_debugNodesView.MoveCurrentTo(vm);
                    }
                }
            }

            // Register delegates
            DebugChannels.SelectedItems.CollectionChanged += SelectedDebugChannels_CollectionChanged;
            // The commands must exist before UpdateCommands runs, because it sets their
            // IsExecuteDisabled.
            this.AddNewChannel = new ParameterlessCommand(OnAddNewChannel);
            this.AcceptNewChannel = new ParameterlessCommand(OnAcceptNewChannel);
            this.RemoveChannels = new ParameterlessCommand(OnRemoveChannels);

            // Update state
            UpdateCommands();

            // Load AppBar icons relative URIs for setup nodes
            var attributes = MetadataContext.Current.GetAssemblyAttributes(typeof(RegisterAppBarIconLocationAttribute));
            // Maps each registered model type to its icon registration.
            foreach (AssemblyCustomAttributeInfo assemblyAttributeInfo in attributes)
            {
                var attribute = (RegisterAppBarIconLocationAttribute)assemblyAttributeInfo.Attribute;
                // Dictionary.Add throws if two registrations name the same ModelType.
                m_appBarIconLocationAttributes.Add(attribute.ModelType, assemblyAttributeInfo);
            }
        }

        /// <summary>
        /// Adds new channel.
        /// </summary>
        /// <value>An instance of <see cref="Toolset.ViewModels.ParameterlessCommand"/>.</value>
        public ParameterlessCommand AddNewChannel { get; private set; }

        /// <summary>
        /// Occurs when the add new channel command is executed.
        /// </summary>
        private void OnAddNewChannel()
        {
            ResetInputs();
            // Opening the panel resets the inputs again through the setter and refreshes the
            // command states.
            IsAddNewPanelVisible = true;
        }

        /// <summary>
        /// Accepts new channel.
        /// </summary>
        /// <value>An instance of <see cref="Toolset.ViewModels.ParameterlessCommand"/>.</value>
        public ParameterlessCommand AcceptNewChannel { get; private set; }

        /// <summary>
        /// Occurs when the accept new channel command is executed.
        /// </summary>
        private void OnAcceptNewChannel()
        {
            // With no known quantity, the channel is defined by the free-text user unit; otherwise
            // the quantity is used and any user unit text is ignored.
            if (m_newChannelQuantity == Quantity.Unknown)
            {
                Node.Channels.Add(NewChannelName, NewChannelUserUnit, NewChannelDataType, m_newChannelRate);
            }
            else
            {
                Node.Channels.Add(NewChannelName, NewChannelQuantity, NewChannelDataType, m_newChannelRate);
            }

            // This close resets the inputs through the setter only if the panel was open; the next
            // call resets them in every case.
            IsAddNewPanelVisible = false;
            ResetInputs();
        }

        /// <summary>
        /// Resets the inputs.
        /// </summary>
        private void ResetInputs()
        {
            NewChannelName = string.Empty;
            // Quantity.Unknown also turns the user unit input back on.
            NewChannelQuantity = Quantity.Unknown;
            NewChannelUserUnit = string.Empty;
            NewChannelDataType = DataType.U8;
            // The default rate is 1, matching the initial value of m_newChannelRate.
            NewChannelRate = RatesText.ConvertRateToText(1);
        }

        /// <summary>
        /// Removes channels.
        /// </summary>
        /// <value>An instance of <see cref="Toolset.ViewModels.ParameterlessCommand"/>.</value>
        public ParameterlessCommand RemoveChannels { get; private set; }

        /// <summary>
        /// Occurs when the remove channels command is executed.
        /// </summary>
        private void OnRemoveChannels()
        {
            // Copy the selection before removing, because removing a channel can change
            // SelectedItems while it is being enumerated.
            var vms = DebugChannels.SelectedItems.ToList();
            foreach (var vm in vms)
            {
                Node.Channels.Remove(vm.Channel);
            }
        }
        /// <summary>
        /// Sorts channels by name in natural order, so "Ch2" comes before "Ch10".
        /// </summary>
        private static readonly NaturalStringComparer<DebugChannelViewModel> s_channelComparer = new NaturalStringComparer<DebugChannelViewModel>(vm => vm.Channel.Name);

        /// <summary>
        /// Updates the command states.
        /// </summary>
        private void UpdateCommands()
        {
            // Adding is blocked while the add panel is already open and whenever the node is not
            // configurable.
            AddNewChannel.IsExecuteDisabled = IsAddNewPanelVisible || (Node.Visibility != SetupNodeVisibility.Editable);
            // Accepting needs the open panel, a configurable node and a non-empty name; the
            // quantity, unit, data type and rate are not checked here.
            AcceptNewChannel.IsExecuteDisabled = !IsAddNewPanelVisible || (Node.Visibility != SetupNodeVisibility.Editable) || (string.IsNullOrEmpty(NewChannelName));
            // Removing needs a configurable node and at least one selected channel;
            // SelectedDebugChannels_CollectionChanged keeps this current as the selection changes.
            RemoveChannels.IsExecuteDisabled = (Node.Visibility != SetupNodeVisibility.Editable) || !DebugChannels.SelectedItems.Any();
        }

        /// <summary>
        /// Gets or sets a value indicating whether the panel for adding new debug channel is visible.
        /// </summary>
        /// <value>
        /// A value indicating whether this instance is add new panel visible.
        /// </value>
        public bool IsAddNewPanelVisible
        {
            // Changed only through the setter, so ResetInputs and UpdateCommands run on each real
            // change.
            get { return m_isAddNewPanelVisible; }
            set
            {
                if (m_isAddNewPanelVisible != value)
                {
                    m_isAddNewPanelVisible = value;
                    OnPropertyChanged(s_isAddNewPanelVisiblePropertyChangedArgs);
                    // Every open or close of the panel resets the inputs, so the add panel always
                    // starts from default values.
                    ResetInputs();
                    UpdateCommands();
                }
            }
        }
        /// <summary>
        /// False at start, so the add panel begins hidden and AcceptNewChannel begins disabled.
        /// </summary>
        private bool m_isAddNewPanelVisible;

        /// <summary>
        /// Gets the setup node type that this root view model can edit.
        /// </summary>
        /// <value>
        /// An instance of <see cref="Setups.Nodes.DebugChannelsNode"/>.
        /// </value>
        public Setups.Nodes.DebugChannelsNode Node { get; private set; }

        /// <summary>
        /// Null until AllowedRates is first read.
        /// </summary>
        private List<string> m_allowedRates;
        /// <summary>
        /// Gets the rates that are allowed for system rate.
        /// </summary>
        public IEnumerable<string> AllowedRates
        {
            get
            {
                // Computed once on first read and cached, so later changes to the device's system
                // rates are not reflected.
                if (m_allowedRates == null)
                {
                    // Both false arguments are passed as given to ConvertRatesToText.
                    m_allowedRates = RatesText.ConvertRatesToText(Node.Setup.DeviceParameters.SystemRates, false, false).ToList();
                }

                return m_allowedRates;
            }
        }

        /// <summary>
        /// Gets the debug channels.
        /// </summary>
        /// <value>An instance of <see cref="CollectionViewModel{TOwner, TResource, TViewModel}"/> containing instances of <see cref="DebugChannelViewModel"/>.</value>
        public CollectionViewModel<Setups.Nodes.DebugChannelsNode, DebugChannel, DebugChannelViewModel> DebugChannels { get; private set; }

        /// <summary>
        /// Gets the debug node view models.
        /// </summary>
        /// <value>An collection of <see cref="DebugSetupNodeViewModel"/>.</value>
        public IEnumerable<DebugSetupNodeViewModel> DebugNodes { get; private set; }

        /// <summary>
        /// Occurs when the collection changes.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event data.</param>
        private void SelectedDebugChannels_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateCommands();
        }

        /// <summary>
        /// Gets or sets the new channel's name.
        /// </summary>
        /// <value>The new channel name.</value>
        public string NewChannelName
        {
            get { return m_newChannelName; }
            set
            {
                // Each name change updates whether AcceptNewChannel can run.
                if (m_newChannelName != value)
                {
                    m_newChannelName = value;
                    OnPropertyChanged(s_newChannelNamePropertyChangedArgs);
                    UpdateCommands();
                }
            }
        }
        private string m_newChannelName;

        /// <summary>
        /// Gets or sets the new channel's <see cref="Quantity"/>.
        /// </summary>
        /// <value>The new channel quantity.</value>
        public Quantity NewChannelQuantity
        {
            get { return m_newChannelQuantity; }
            set
            {
                if (m_newChannelQuantity != value)
                {
                    // Capture the old IsUserUnitEnabled first so that its change notification is
                    // raised only when switching to or from Quantity.Unknown actually flips it.
                    var forPreviousValue = IsUserUnitEnabled;

                    m_newChannelQuantity = value;
                    OnPropertyChanged(s_newChannelQuantityPropertyChangedArgs);

                    // Raised separately because IsUserUnitEnabled has no setter of its own.
                    if (forPreviousValue != IsUserUnitEnabled)
                    {
                        OnPropertyChanged(s_isUserUnitEnabledPropertyChangedArgs);
                    }
                }
            }
        }
        /// <summary>
        /// Starts empty rather than null, so the first comparison in the setter and the initial
        /// binding see an empty string.
        /// </summary>
        private string m_newChannelUserUnit = string.Empty;
        private Quantity m_newChannelQuantity;

        /// <summary>
        /// Gets or sets the new channel's data type.
        /// </summary>
        /// <value>The new channel data type.</value>
        public DataType NewChannelDataType
        {
            get { return m_newChannelDataType; }
            set
            {
                // The data type does not affect any command state.
                if (m_newChannelDataType != value)
                {
                    m_newChannelDataType = value;
                    OnPropertyChanged(s_newChannelDataTypePropertyChangedArgs);
                }
            }
        }
        /// <summary>
        /// Undefined is also the value ResetInputs restores.
        /// </summary>
        private DataType m_newChannelDataType = DataType.U8;

        /// <summary>
        /// Gets or sets the new channel's rate.
        /// </summary>
        /// <value>The new channel rate.</value>
        public string NewChannelRate
        {
            get
            {
                return RatesText.ConvertRateToText(m_newChannelRate);
            }
            set
            {
                int rate;
                // Text that does not parse as a rate is ignored and the previous rate stays; the
                // getter then still returns the stored rate's text.
                if (RatesText.TryParseRate(value, out rate) && m_newChannelRate != rate)
                {
                    m_newChannelRate = rate;
                    OnPropertyChanged(s_newChannelRatePropertyChangedArgs);
                }
            }
        }
        private int m_newChannelRate = 1;

        /// <summary>
        /// Gets or sets the  new channel's user unit.
        /// </summary>
        /// <value>The new channel user unit.</value>
        public string NewChannelUserUnit
        {
            get { return m_newChannelUserUnit; }
            set
            {
                // The user unit does not affect any command state.
                if (m_newChannelUserUnit != value)
                {
                    m_newChannelUserUnit = value;
                    OnPropertyChanged(s_newChannelUserUnitPropertyChangedArgs);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is editable.
        /// </summary>
        /// <value>
        /// A value indicating whether this instance is editable.
        /// </value>
        public bool IsEditable { get { return Node.Visibility == SetupNodeVisibility.Editable; } }

        /// <summary>
        /// Gets a value indicating whether the user unit input for new channel is enabled.
        /// </summary>
        /// <value>
        /// A value indicating whether this instance is user unit enabled.
        /// </value>
        public bool IsUserUnitEnabled { get { return IsEditable && NewChannelQuantity == Quantity.Unknown; } }

        /// <summary>
        /// Gets or sets the debug channels view.
        /// </summary>
        /// <value>
        /// An instance of <see cref="Setups.ViewModels.Nodes.DebugChannelsView"/>.
        /// </value>
        public DebugChannelsView DebugChannelsView
        {
            get
            {
                // Without any debug-capable node there are no predefined channels, so Advanced is
                // shown regardless of the saved setting.
                if (HavePredefinedDebugChannels)
                {
                    return NodesSettings.Default.DebugChannelsView;
                }
                else
                {
                    return Setups.ViewModels.Nodes.DebugChannelsView.Advanced;
                }
            }
            set
            {
                // The choice is stored in and saved to the shared application settings, so it
                // applies to every instance and later sessions.
                if (NodesSettings.Default.DebugChannelsView != value)
                {
                    NodesSettings.Default.DebugChannelsView = value;
                    NodesSettings.Default.Save();
                    OnPropertyChanged(s_debugChannelsViewPropertyChangedArgs);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the channel setup have predefined channels for debug nodes.
        /// </summary>
        /// <value>
        /// A value indicating whether the channel setup have predefined channels for debug nodes.
        /// </value>
        public bool HavePredefinedDebugChannels
        {
            get
            {
                // Unlike DebugNodes, this also counts nodes that are not enabled.
                return Node.Setup.SetupNodes.Any(node => node.SupportsDebug);
            }
        }

        /// <summary>
        /// Gets the vector image for debug node.
        /// </summary>
        /// <param name="setupNodeType">Type of the setup node.</param>
        /// <returns>
        /// An instance of <see cref="DrawingBrush"/>.
        /// </returns>
        internal DrawingBrush GetAppBarIconBrush(Type setupNodeType)
        {
            AssemblyCustomAttributeInfo assemblyAttributeInfo;
            m_appBarIconLocationAttributes.TryGetValue(setupNodeType, out assemblyAttributeInfo);

            // A node type without a registration gets an empty brush instead of an exception.
            if (assemblyAttributeInfo == null)
            {
                return new DrawingBrush();
            }

            var attribute = (RegisterAppBarIconLocationAttribute)assemblyAttributeInfo.Attribute;
            // Builds a pack-style relative URI into the registering assembly, for example
            // "/MyNodes;Component/Icons/Node.xaml".
            var uri = new Uri(string.Format(System.Globalization.CultureInfo.InvariantCulture, "/{0};Component/{1}", assemblyAttributeInfo.Assembly.GetName().Name, attribute.IconLocation), UriKind.Relative);
            string resource = (attribute.IconName ?? string.Empty).Trim();

            // An icon name selects one keyed brush inside a resource dictionary; without a name,
            // the referenced file itself must load as a DrawingBrush.
            if (!string.IsNullOrEmpty(resource))
            {
                var dictionary = new ResourceDictionary() { Source = uri };
                var drawingBrush = dictionary[resource];

                // A missing key yields an empty brush; a resource of another type makes the cast
                // throw.
                return (drawingBrush != null ? (DrawingBrush)drawingBrush : new DrawingBrush());
            }
            else
            {
                // LoadComponent throws if the resource cannot be found, and the cast throws if it
                // is not a DrawingBrush.
                return (DrawingBrush)Application.LoadComponent(uri);
            }
        }

        // Attributes
        private readonly Dictionary<Type, AssemblyCustomAttributeInfo> m_appBarIconLocationAttributes = new Dictionary<Type, AssemblyCustomAttributeInfo>();

        // Views
        private ICollectionView m_channelsView;
        /// <summary>
        /// Tracks the current node in the node list; set only during construction.
        /// </summary>
        private ICollectionView m_debugNodesView;

        #region IRootViewModel Members

        /// <summary>
        /// Every state is shown by this single view model.
        /// </summary>
        public object GetViewModelForState(object state)
        {
            return this;
        }

        /// <summary>
        /// Every sub-element is shown by this view model, labelled with the node's name.
        /// </summary>
        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label)
        {
            viewModel = this;
            label = Node.Name;
        }

        #endregion

        #region Property Changed Event Sources

        /// <summary>
        /// These event argument instances are created once and reused for every notification of the
        /// matching property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_newChannelNamePropertyChangedArgs = new PropertyChangedEventArgs("NewChannelName");
        private static readonly PropertyChangedEventArgs s_newChannelQuantityPropertyChangedArgs = new PropertyChangedEventArgs("NewChannelQuantity");
        private static readonly PropertyChangedEventArgs s_newChannelDataTypePropertyChangedArgs = new PropertyChangedEventArgs("NewChannelDataType");
        private static readonly PropertyChangedEventArgs s_newChannelRatePropertyChangedArgs = new PropertyChangedEventArgs("NewChannelRate");
        private static readonly PropertyChangedEventArgs s_newChannelUserUnitPropertyChangedArgs = new PropertyChangedEventArgs("NewChannelUserUnit");
        private static readonly PropertyChangedEventArgs s_isUserUnitEnabledPropertyChangedArgs = new PropertyChangedEventArgs("IsUserUnitEnabled");
        private static readonly PropertyChangedEventArgs s_isAddNewPanelVisiblePropertyChangedArgs = new PropertyChangedEventArgs("IsAddNewPanelVisible");
        private static readonly PropertyChangedEventArgs s_debugChannelsViewPropertyChangedArgs = new PropertyChangedEventArgs("DebugChannelsView");

        #endregion
    }
}
