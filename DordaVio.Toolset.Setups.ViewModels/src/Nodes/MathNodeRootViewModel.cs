namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using DordaVio.Toolset.Libraries.View;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups.Channels;
    using DordaVio.Toolset.Setups.Nodes;
    using DordaVio.Toolset.ViewModels;

    /// <summary>
    /// Represents the view model used for the <see cref="MathNode"/>.
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [DefaultView(typeof(MathNodeView))]
    public class MathNodeRootViewModel : ViewModelBase, IRootViewModel
    {
        /// <summary>
        /// Initializes static members of the <see cref="MathNodeRootViewModel"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static MathNodeRootViewModel()
        {
            // Channels sort by group first, then by name within a group. Both keys use natural
            // string order, so "Channel 2" comes before "Channel 10".
            var comparers = new[]
            {
                new NaturalStringComparer<MathChannelViewModel>(vm => vm.Channel.Group),
                new NaturalStringComparer<MathChannelViewModel>(vm => vm.Channel.Name),
            };

            s_channelComparer = new CompoundComparer<MathChannelViewModel>(comparers);
            // The event args are built once and reused for every ShowAdvancedOptions change
            // notification.
            s_showAdvancedOptionsPropertyChangedArgs = new System.ComponentModel.PropertyChangedEventArgs("ShowAdvancedOptions");

            // This runs once per type, before the first instance exists. That way the math channel
            // library categories are registered before any import or export window asks for them.
            SetupElementFactory<MathChannel>.RegisterLibraryCategories();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MathNodeRootViewModel"/> class.
        /// </summary>
        /// <param name="navigator">
        /// The navigator through which this view model can be navigated.
        /// </param>
        /// <param name="element">
        /// the setup view model containing this node
        /// </param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "navigator")]
        public MathNodeRootViewModel(ISetupNavigator navigator, SetupElement element)
        : base(element.GetAncestors(true).OfType<MathNode>().First())
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // The view model always works on the nearest MathNode among the element and its
            // ancestors, so it can be built for the node or for anything inside it. First throws
            // when no MathNode is found.
            Node = element.GetAncestors(true).OfType<MathNode>().First();
            // Wraps Node.Channels so the list follows channels added to or removed from the node.
            // Each channel gets its own MathChannelViewModel, and editing a group writes straight
            // back to the channel.
            MathChannels = new CollectionViewModelWithGroupingAndFiltering<MathNode, MathChannel, MathChannelViewModel>(
                Node,
                Node.Channels,
                (node, channel) => new MathChannelViewModel(channel),
                viewModel => viewModel.Channel,
                viewModel => viewModel.Channel.Group,
                (viewModel, group) => viewModel.Channel.Group = group,
                channel => channel.Name);

            // Sorting and filtering go on the default view of Items, the view a bound list
            // displays. GetItemAt and MoveCurrentTo below therefore see the same order and
            // visibility as the user.
            this.m_mathChannelsView = CollectionViewSource.GetDefaultView(this.MathChannels.Items) as ListCollectionView;
            this.m_mathChannelsView.CustomSort = s_channelComparer;

            // Protected channels stay in the collection but are filtered out of the view unless
            // the current metadata context shows protected content for this setup's code. With no
            // protection code resource, nothing is hidden.
            var code = this.Node.Setup.ResolveResource<ProtectionCode>(ProtectionCode.ChannelProtectionKey);
            if (code != null && !DordaVio.Toolset.Metadata.MetadataContext.Current.ShowProtectedContent(code.Code))
            {
                this.m_mathChannelsView.Filter = (input) => !(input as MathChannelViewModel).Channel.IsProtected;
            }

            // Whether remove and export are enabled depends only on the selection, so both are
            // recomputed on every selection change.
            this.MathChannels.SelectedItems.CollectionChanged += this.SelectedMathChannels_CollectionChanged;
            this.AddMathChannelCommand = new ParameterlessCommand(this.AddMathChannel);
            this.ImportMathChannelCommand = new ParameterlessCommand(this.ImportMathChannel);
            this.ExportMathChannelsCommand = new ParameterlessCommand(this.ExportMathChannels);
            this.RemoveMathChannelsCommand = new ParameterlessCommand(this.RemoveMathChannels);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                // The handler is detached before the collection is disposed and cleared, so it
                // cannot run against a disposed or null MathChannels.
                this.MathChannels.SelectedItems.CollectionChanged -= this.SelectedMathChannels_CollectionChanged;
                this.MathChannels.Dispose();
                this.MathChannels = null;
            }

            base.Dispose(disposing);
        }

        #region Methods

        /// <inheritdoc/>
        public object GetViewModelForState(object state)
        {
            return this;
        }

        // <inheritdoc/>
        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // With no visible channels there is nothing to select, and the current selection is
            // left unchanged.
            if (m_mathChannelsView.Count > 0)
            {
                MathChannelViewModel vm = null;
                {
                    // The element may be the channel itself or something below it, so the channel
                    // is looked up among its ancestors including itself.
                    var elements = element.GetAncestors(true).ToList();
                    var channel = elements.OfType<MathChannel>().FirstOrDefault();
                    if (channel != null)
                    {
                        vm = this.MathChannels.Items.FirstOrDefault(vm2 => vm2.Channel == channel);
                    }
                }

                // Falls back to the first visible channel when the element lies outside any
                // channel or no view model matches it.
                if (vm == null)
                {
                    vm = m_mathChannelsView.GetItemAt(0) as MathChannelViewModel;
                }

                if (vm != null)
                {
                    // The selection is replaced rather than extended, so exactly one channel ends
                    // up selected and current.
                    this.MathChannels.SelectedItems.Clear();
                    this.MathChannels.SelectedItems.Add(vm);
                    m_mathChannelsView.MoveCurrentTo(vm);
                }
            }

            // Every sub-element is shown by this same view model, labelled with the node's name.
            viewModel = this;
            label = this.Node.Name;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the <see cref="MathNode"/> associated with this instance.
        /// </summary>
        /// <value>
        /// The <see cref="MathNode"/> for this instance.
        /// </value>
        public MathNode Node { get; private set; }

        /// <summary>
        /// Gets the view model used for the list of the math channels.
        /// </summary>
        /// <value>
        /// The <see cref="MathChannelViewModel"/> collection view model.
        /// </value>
        public CollectionViewModelWithGroupingAndFiltering<MathNode, MathChannel, MathChannelViewModel> MathChannels { get; private set; }

        /// <summary>
        /// Gets or sets <see cref="bool"/> value indicating whether the channel should use the
        /// advanced options when providing their configuration options.
        /// </summary>
        /// <value>
        /// Flag to indicate whether advanced options should be shown to the user.
        /// </value>
        public bool ShowAdvancedOptions
        {
            get
            {
                return NodesSettings.Default.MathChannelsShowAdvancedOptions;
            }

            set
            {
                // The value is persisted to user settings. Equal values are skipped, so nothing is
                // saved or notified when nothing changed.
                if (value != ShowAdvancedOptions)
                {
                    NodesSettings.Default.MathChannelsShowAdvancedOptions = value;
                    NodesSettings.Default.Save();
                    OnPropertyChanged(s_showAdvancedOptionsPropertyChangedArgs);
                }
            }
        }

        #endregion

        void SelectedMathChannels_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.UpdateCanRemove();
            this.UpdateCanExport();
        }

        #region Add Math Channel Command

        /// <summary>
        /// Gets the command used to create new <see cref="MathChannel"/> instances to this <see cref="MathNode"/>.
        /// </summary>
        /// <value>
        /// The <see cref="ParameterlessCommand"/> used to create new <see cref="MathChannel"/> instances.
        /// </value>
        public ParameterlessCommand AddMathChannelCommand { get; private set; }

        private void AddMathChannel()
        {
            // The new name starts with the default prefix and is numbered to avoid every name
            // already on the node.
            var name = NumberedNameGenerator.Generate(Properties.Resources.DefaultMathChannelNamePrefix, this.Node.Channels.Select(x => x.Name));
            this.Node.Channels.Add(name, MathNode.MathChannelType);
        }

        #endregion

        #region Remove Math Channel Command

        /// <summary>
        /// Gets the command used to remove <see cref="MathChannel"/> instances to this <see cref="MathNode"/>.
        /// </summary>
        /// <value>
        /// The <see cref="ParameterlessCommand"/> used to remove <see cref="MathChannel"/> instances.
        /// </value>
        public ParameterlessCommand RemoveMathChannelsCommand { get; private set; }

        private void RemoveMathChannels()
        {
            // The selection is copied into a list first, so the removal does not enumerate the
            // selection while the channels it came from change.
            this.Node.Channels.RemoveChannels(this.MathChannels.SelectedItems.Select(vm => vm.Channel).ToList());
        }

        private void UpdateCanRemove()
        {
            this.RemoveMathChannelsCommand.IsExecuteDisabled = !this.MathChannels.SelectedItems.Any();
        }

        #endregion

        #region Import Channels Command

        /// <summary>
        /// Gets the command used for importing a math channel from a file.
        /// </summary>
        /// <value>
        /// The <see cref="ParameterlessCommand"/> used to import a <see cref="MathChannel"/>.
        /// </value>
        public ParameterlessCommand ImportMathChannelCommand { get; private set; }

        private void ImportMathChannel()
        {
            var importWindow = new LibraryImportWindow(MathChannel.LibraryCategory, true);
            importWindow.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
            importWindow.Title = Properties.Resources.MathChannelViewModel_ImportChannelWindowTitle;

            if (importWindow.ShowDialog() == true)
            {
                IEnumerable<BinaryReader> readers;
                {
                    readers = importWindow.OpenSelectedFiles();
                }

                // The readers are closed only after Import has been given all of them.
                this.Node.Channels.Import(readers);
                foreach (var reader in readers)
                {
                    reader.Close();
                }

                // Refreshing the view sorts and filters the imported channels like the rest.
                m_mathChannelsView.Refresh();
            }
        }
        #endregion

        #region Export Channels Command

        /// <summary>
        /// Gets the command used for exporting a math channel to a file.
        /// </summary>
        /// <value>
        /// The <see cref="ParameterlessCommand"/> used to export a <see cref="MathChannel"/>.
        /// </value>
        public ParameterlessCommand ExportMathChannelsCommand { get; private set; }

        private void ExportMathChannels()
        {
            // One export dialog opens per selected channel. Cancelling any dialog stops the
            // remaining exports, and files already written are kept.
            foreach (var vm in this.MathChannels.SelectedItems)
            {
                var exportWindow = new LibraryExportWindow(MathChannel.LibraryCategory);
                exportWindow.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                exportWindow.Title = Properties.Resources.MathChannelViewModel_ExportChannelWindowTitle;
                exportWindow.FileName = vm.Channel.Name;

                if (!(exportWindow.ShowDialog() == true))
                {
                    break;
                }

                // The file is tagged with an identifier for the channel, built as in
                // CreateIdentifier.
                var writer = exportWindow.OpenFile(new[] { CreateIdentifier(vm.Channel) });
                try
                {
                    vm.Channel.Export(writer);
                }
                finally
                {
                    if (writer != null)
                    {
                        writer.Dispose();
                    }
                }
            }
        }

        private static PropertyDatabases.ChannelIdentifier CreateIdentifier(Setups.Channels.MathChannel channel)
        {
            // The identifier carries the physical quantity when the channel has one, otherwise its
            // user unit.
            if (channel.Quantity != Quantity.None)
            {
                return new PropertyDatabases.ChannelIdentifier(channel.Name, channel.Quantity);
            }
            else
            {
                return new PropertyDatabases.ChannelIdentifier(channel.Name, channel.UserUnit);
            }
        }

        private void UpdateCanExport()
        {
            this.ExportMathChannelsCommand.IsExecuteDisabled = !this.MathChannels.SelectedItems.Any();
        }
        #endregion

        private static readonly CompoundComparer<MathChannelViewModel> s_channelComparer;
        private readonly System.Windows.Data.ListCollectionView m_mathChannelsView;
        private static readonly System.ComponentModel.PropertyChangedEventArgs s_showAdvancedOptionsPropertyChangedArgs;
    }
}
