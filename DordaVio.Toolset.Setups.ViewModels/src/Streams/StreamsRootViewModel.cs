/*
 * Presents the streams of a StreamsNode for editing. The constructor finds the StreamsNode among
 * the element's ancestors and wraps its Streams in a collection of per-stream view models. It then
 * wires up commands whose enabled state UpdateCommands recomputes whenever the selection changes.
 * The commands add, remove, import and export streams directly on the node; after an import or a
 * switch of the DBC wizard, the shared collection view is refreshed and the selection is reset
 * later at background priority. As a root view model it also maps navigation states and
 * sub-elements back to the matching stream view model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;
using DordaVio.Toolset.Controls;
using DordaVio.Toolset.Libraries.View;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.ViewModels;
using WpfParameterlessCommand = DordaVio.Toolset.ViewModels.ParameterlessCommand;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false), DefaultView(typeof(StreamsView))]
    public class StreamsRootViewModel : ViewModelBase, IRootViewModel
    {
        #region Static initializer

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, so the
        /// IOStream factory registration is in place before any instance uses
        /// SetupElementFactory&lt;IOStream&gt;.
        /// </summary>
        static StreamsRootViewModel()
        {
            SetupElementFactory<IOStream>.RegisterLibraryCategories();
        }

        #endregion

        #region Construction

        /// <summary>
        /// Both the base class and Node receive the first StreamsNode in the sequence that
        /// GetAncestors(true) returns for element; First throws InvalidOperationException when that
        /// sequence holds none.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "navigator")]
        public StreamsRootViewModel(ISetupNavigator navigator, SetupElement element)
            : base(element.GetAncestors(true).OfType<StreamsNode>().First())
        {
            if (navigator == null) { throw new ArgumentNullException("navigator"); }
            if (element == null) { throw new ArgumentNullException("element"); }
            m_navigator = navigator;

            Node = element.GetAncestors(true).OfType<StreamsNode>().First();

            // Each IOStream in Node.Streams is mapped to a view model through CreateViewModel and
            // mapped back through its Stream property; an unsupported stream type makes
            // CreateViewModel throw.
            Streams = new CollectionViewModel<StreamsNode, IOStream, IOStreamViewModel>(Node, Node.Streams,
                (node, stream) => CreateViewModel(stream), (viewModel) => viewModel.Stream);
            // GetDefaultView returns the same view instance that WPF bindings to Streams.Items
            // use, so Refresh and MoveCurrentTo on it affect the list the user sees.
            m_streamsView = CollectionViewSource.GetDefaultView(Streams.Items);
            Streams.SelectedItems.CollectionChanged += SelectedStreams_CollectionChanged;

            ShowAddButtonsCommand = new WpfParameterlessCommand(OnShowAddButtons);
            ShowImportButtonsCommand = new WpfParameterlessCommand(OnShowImportButtons);
            ImportStreamCommand = new WpfParameterlessCommand(OnImportStream);
            ImportDbcFileCommand = new WpfParameterlessCommand(OnImportDbcFile);
            ExportStreamsCommand = new WpfParameterlessCommand(OnExportStreams);
            AddDecodeStreamCommand = new WpfParameterlessCommand(OnAddDecodeStream);
            AddEncodeStreamCommand = new WpfParameterlessCommand(OnAddEncodeStream);
            RemoveStreamsCommand = new WpfParameterlessCommand(OnRemoveStreams);
            EditCanPacketsCommand = new DordaVio.Toolset.ViewModels.ParameterCommand<IOStreamViewModel>(EditCanPackets);
            // Must come after every command is created, because UpdateCommands sets
            // IsExecuteDisabled on each of them.
            UpdateCommands();
        }

        #endregion

        #region Destruction

        /// <summary>
        /// The selection handler is removed before Streams is disposed and cleared, so the
        /// selection collection no longer holds a reference to this instance through the event.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Streams.SelectedItems.CollectionChanged -= SelectedStreams_CollectionChanged;
                Streams.Dispose();
                Streams = null;
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Properties

        #region IsEditable

        /// <summary>
        /// Gets a value indicating whether this <see cref="StreamsRootViewModel"/> is editable.
        /// </summary>
        /// <value><c>true</c> if editable; otherwise, <c>false</c>.</value>
        public bool IsEditable
        {
            // Only an Editable node can be edited; every other visibility counts as read-only,
            // matching UpdateCommands.
            get { return Node.Visibility == SetupNodeVisibility.Editable; }
        }

        #endregion // IsEditable

        public StreamsNode Node { get; private set; }

        #region Streams

        public CollectionViewModel<StreamsNode, IOStream, IOStreamViewModel> Streams { get; private set; }

        /// <summary>
        /// Any add, removal or clear of the selection re-evaluates which commands are enabled.
        /// </summary>
        private void SelectedStreams_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCommands();
        }

        #endregion // Streams

        #region AddButtonsVisible

        private bool m_addButtonsVisible;

        /// <summary>
        /// Raises PropertyChanged only when the value really changes; ImportButtonsVisible follows
        /// the same pattern.
        /// </summary>
        public bool AddButtonsVisible
        {
            get
            {
                return m_addButtonsVisible;
            }
            set
            {
                if (value != m_addButtonsVisible)
                {
                    m_addButtonsVisible = value;

                    OnPropertyChanged("AddButtonsVisible");
                }
            }
        }

        #endregion // AddButtonsVisible

        #region ImportButtonsVisible

        private bool m_importButtonsVisible;

        public bool ImportButtonsVisible
        {
            get
            {
                return m_importButtonsVisible;
            }
            set
            {
                if (value != m_importButtonsVisible)
                {
                    m_importButtonsVisible = value;

                    OnPropertyChanged("ImportButtonsVisible");
                }
            }
        }

        #endregion // ImportButtonsVisible

        #endregion // Properties

        #region ShowImportButtonsCommand

        public WpfParameterlessCommand ShowImportButtonsCommand { get; private set; }

        /// <summary>
        /// The add and import button groups are shown one at a time, so showing one group hides the
        /// other.
        /// </summary>
        protected virtual void OnShowImportButtons()
        {
            ImportButtonsVisible = true;
            AddButtonsVisible = false;
        }

        #endregion // ShowImportButtonsCommand

        #region ImportStreamCommand

        public WpfParameterlessCommand ImportStreamCommand { get; private set; }

        /// <summary>
        /// Shows a library dialog limited to the registered IOStream identifiers. Only when the
        /// user confirms does it open the selected files and hand them to Import, together with the
        /// two prompts that decide on protected streams. It closes each reader afterwards.
        /// </summary>
        protected virtual void OnImportStream()
        {
            var libraryDialog = new LibraryImportWindow(SetupElementFactory<IOStream>.ElementTypeIdentifiers, true);
            libraryDialog.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
            libraryDialog.Title = StreamsResources.Title_ImportStream;
            if (libraryDialog.ShowDialog() == true)
            {
                IEnumerable<BinaryReader> files = libraryDialog.OpenSelectedFiles();
                Node.Streams.Import(files, ShouldImportProtectedStream, ShouldReplaceProtectedStream);
                foreach (BinaryReader reader in files)
                {
                    reader.Close();
                }
                // The list is refreshed so imported streams appear. The selection reset is queued
                // at Background priority, which runs after the dispatcher's pending
                // higher-priority work such as layout.
                m_streamsView.Refresh();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)ResetSelectedItems);
            }
        }

        /// <summary>
        /// Asks the user with a Yes/No box that names the stream, and returns true only for Yes;
        /// any other result declines the import.
        /// </summary>
        private bool ShouldImportProtectedStream(string name)
        {
            MessageBoxResult result = Xceed.Wpf.Toolkit.MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle,
                String.Format(CultureInfo.CurrentCulture, StreamsResources.DialogMessage_ImportProtectedStream, name),
                StreamsResources.DialogCaption_ImportProtectedStream, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return (result == MessageBoxResult.Yes);
        }

        /// <summary>
        /// Same Yes/No rule as ShouldImportProtectedStream, but asks whether an existing protected
        /// stream may be replaced.
        /// </summary>
        private bool ShouldReplaceProtectedStream(string name)
        {
            MessageBoxResult result = Xceed.Wpf.Toolkit.MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle,
                String.Format(CultureInfo.CurrentCulture, StreamsResources.DialogMessage_ReplaceProtectedStream, name),
                StreamsResources.DialogCaption_ReplaceProtectedStream, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return (result == MessageBoxResult.Yes);
        }

        #endregion // ImportStreamCommand

        #region StreamsViewVisible / DbcImportViewVisible (INotifyPropertyChanged)

        /// <summary>
        /// Has no backing field, so the DbcImportWizardVisible setter raises this property's change
        /// notification as well.
        /// </summary>
        public bool StreamsViewVisible
        {
            get
            {
                return !DbcImportWizardVisible;
            }
        }

        #endregion // StreamsViewVisible / DbcImportViewVisible (INotifyPropertyChanged)

        #region ImportDbcFileCommand

        public WpfParameterlessCommand ImportDbcFileCommand { get; private set; }

        protected virtual void OnImportDbcFile()
        {
            DbcImportWizardVisible = true;
        }

        #endregion // ImportDbcFileCommand

        #region DbcImportWizardVisible

        bool m_dbcImportWizardVisible;

        public bool DbcImportWizardVisible
        {
            get
            {
                return m_dbcImportWizardVisible;
            }
            set
            {
                // Acts on every real change, in either direction. The first change creates
                // ImportDbcViewModel; each later change clears its parse results. For example,
                // true creates the view model, then false resets it, then true resets it again, so
                // a reopened wizard starts empty.
                if (value != m_dbcImportWizardVisible)
                {
                    m_dbcImportWizardVisible = value;
                    if (ImportDbcViewModel == null)
                    {
                        ImportDbcViewModel = new ImportDbcViewModel(this, Node);
                    }
                    else
                    {
                        ImportDbcViewModel.ResetParseResults();
                    }
                    OnPropertyChanged("DbcImportWizardVisible");
                    OnPropertyChanged("StreamsViewVisible");
                    // Refreshing and deferring the selection reset mirrors the import path, so the
                    // list is consistent when it becomes visible again.
                    m_streamsView.Refresh();
                    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)ResetSelectedItems);
                }
            }
        }

        #endregion // DbcImportWizardVisible

        #region ImportDbcViewModel

        ImportDbcViewModel m_importDbcViewModel;

        public ImportDbcViewModel ImportDbcViewModel
        {
            get
            {
                return m_importDbcViewModel;
            }
            private set
            {
                // Disposes the previous instance when it is replaced. In this class the property
                // is only ever assigned from null, by the DbcImportWizardVisible setter.
                if (value != m_importDbcViewModel)
                {
                    if (m_importDbcViewModel != null)
                    {
                        m_importDbcViewModel.Dispose();
                    }
                    m_importDbcViewModel = value;
                    OnPropertyChanged("ImportDbcViewModel");
                }
            }
        }

        #endregion // ImportDbcViewModel

        #region EditCanPacketsCommand

        public DordaVio.Toolset.ViewModels.ParameterCommand<IOStreamViewModel> EditCanPacketsCommand { get; private set; }

        /// <summary>
        /// Throws for a null stream. Otherwise it closes the DBC wizard first, so the stream list
        /// is shown again, and then asks the navigator to show the stream's view model, labelled
        /// with the stream's name.
        /// </summary>
        public void EditCanPackets(IOStreamViewModel stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            DbcImportWizardVisible = false;
            m_navigator.ShowViewModel(stream, stream.Stream, stream.Stream.Name);
        }

        #endregion // EditCanPacketsCommand

        #region ExportStreamsCommand

        public WpfParameterlessCommand ExportStreamsCommand { get; private set; }

        /// <summary>
        /// Opens one save dialog per selected stream, prefilled with that stream's name and limited
        /// to its type. Cancelling any dialog stops the loop, so the streams after it are not
        /// exported. Each writer is disposed right after its export.
        /// </summary>
        protected virtual void OnExportStreams()
        {
            foreach (IOStream stream in
                from vm in Streams.SelectedItems
                select vm.Stream)
            {
                var libraryDialog = new LibraryExportWindow(stream.StreamType);
                libraryDialog.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                libraryDialog.Title = StreamsResources.Title_ExportStream;
                libraryDialog.FileName = stream.Name;
                if (libraryDialog.ShowDialog() != true)
                {
                    break;
                }
                using (BinaryWriter writer = libraryDialog.OpenFile())
                {
                    stream.Export(writer);
                }
            }
        }

        #endregion // ExportStreamsCommand

        /// <summary>
        /// A named method so it can be queued on the dispatcher as an Action.
        /// </summary>
        void ResetSelectedItems()
        {
            Streams.ResetSelectedItems();
        }

        #region ShowAddButtonsCommand

        public WpfParameterlessCommand ShowAddButtonsCommand { get; private set; }

        protected virtual void OnShowAddButtons()
        {
            AddButtonsVisible = true;
            ImportButtonsVisible = false;
        }

        #endregion // ShowAddButtonsCommand

        #region AddDecodeStreamCommand

        public WpfParameterlessCommand AddDecodeStreamCommand { get; private set; }

        /// <summary>
        /// The name comes from NumberedNameGenerator, given the resource prefix and the names
        /// already in Node.Streams. It differs from OnAddEncodeStream only in the stream type
        /// passed.
        /// </summary>
        protected virtual void OnAddDecodeStream()
        {
            Node.Streams.Add(
                NumberedNameGenerator.Generate(StreamsResources.StreamNamePrefix, Node.Streams.Select(stream => stream.Name)),
                CanDecodeStreamFactory.StreamType);
        }

        #endregion // AddDecodeStreamCommand

        #region AddEncodeStreamCommand

        public WpfParameterlessCommand AddEncodeStreamCommand { get; private set; }

        protected virtual void OnAddEncodeStream()
        {
            Node.Streams.Add(
                NumberedNameGenerator.Generate(StreamsResources.StreamNamePrefix, Node.Streams.Select(stream => stream.Name)),
                CanEncodeStreamFactory.StreamType);
        }

        #endregion // AddEncodeStreamCommand

        #region RemoveStreamsCommand

        public WpfParameterlessCommand RemoveStreamsCommand { get; private set; }

        protected virtual void OnRemoveStreams()
        {
            // Checks the disabled flag again because this method can also be called directly, not
            // only through the command. The selection is copied to a list so RemoveStreams gets a
            // fixed set rather than the live selection collection.
            if (!RemoveStreamsCommand.IsExecuteDisabled)
            {
                Node.Streams.RemoveStreams(Streams.SelectedItems.Select(viewModel => viewModel.Stream).ToList());
            }
        }

        #endregion // RemoveStreamsCommand

        /// <summary>
        /// Recomputes every command's state from the node's visibility and the current selection.
        /// For example, on an editable node with two selected streams, one of them protected
        /// without a matching dongle code, Export stays enabled while Remove and EditCanPackets are
        /// disabled. With an empty selection, EditCanPackets stays enabled on an editable node,
        /// because both Any checks are false.
        /// </summary>
        private void UpdateCommands()
        {
            bool isReadOnly = Node.Visibility != SetupNodeVisibility.Editable;
            bool noSelection = !Streams.SelectedItems.Any();
            bool noEditAllowed = Streams.SelectedItems.Any(s => !s.Stream.IsEditable);
            bool someProtectedWithoutCode = Streams.SelectedItems.Any(s => s.Stream.IsProtected && !s.Stream.ProtectionCodeMatchesDongle);

            ShowImportButtonsCommand.IsExecuteDisabled = isReadOnly;
            ImportStreamCommand.IsExecuteDisabled = isReadOnly;
            ImportDbcFileCommand.IsExecuteDisabled = isReadOnly;
            ExportStreamsCommand.IsExecuteDisabled = isReadOnly || noSelection;
            AddDecodeStreamCommand.IsExecuteDisabled = isReadOnly;
            AddEncodeStreamCommand.IsExecuteDisabled = isReadOnly;
            RemoveStreamsCommand.IsExecuteDisabled = isReadOnly || noSelection || someProtectedWithoutCode;
            EditCanPacketsCommand.IsExecuteDisabled = isReadOnly || noEditAllowed || someProtectedWithoutCode;
        }

        #region IRootViewModel Members

        /// <summary>
        /// Compares by reference, because state is typed as object. It returns the view model whose
        /// Stream is state, or this root when no stream matches, as for a non-stream state.
        /// </summary>
        public object GetViewModelForState(object state)
        {
            object match = Streams.Items.FirstOrDefault(s => s.Stream == state);
            if (match == null)
            {
                return this;
            }
            return match;
        }

        /// <summary>
        /// Defaults to this root labelled with the node's name. If element lies under an IOStream,
        /// that stream becomes the only selected item and the current one. Only when that view
        /// model allows editing and element also lies under a Packet does it show the packet,
        /// passing the PacketContent ancestor or null, and become the result, labelled with the
        /// stream's name.
        /// </summary>
        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            viewModel = this;
            label = Node.Name;   // Use our show name if we fail to select a stream.

            var ancestors = element.GetAncestors(true).ToList();
            IOStream stream = ancestors.OfType<IOStream>().FirstOrDefault();
            if (stream != null)
            {
                IOStreamViewModel streamViewModel = Streams.Items.FirstOrDefault(vm => vm.Stream == stream);
                Streams.SelectedItems.Clear();
                Streams.SelectedItems.Add(streamViewModel);
                m_streamsView.MoveCurrentTo(streamViewModel);

                Packet packet = ancestors.OfType<Packet>().FirstOrDefault();
                if ((streamViewModel.AllowEditing) && (packet != null))
                {
                    PacketContent packetContent = ancestors.OfType<PacketContent>().FirstOrDefault();
                    streamViewModel.Show(packet, packetContent, element);
                    viewModel = streamViewModel;
                    label = stream.Name;
                }
            }
        }

        /// <summary>
        /// Chooses the view model by the stream's runtime type, and only the CAN view model
        /// receives the navigator. Any type other than CanStream or SerialStream throws
        /// NotSupportedException.
        /// </summary>
        private IOStreamViewModel CreateViewModel(IOStream stream)
        {
            var canStream = stream as CanStream;
            if (canStream != null)
            {
                return new CanStreamViewModel(this, canStream, m_navigator);
            }
            var serialStream = stream as SerialStream;
            if (serialStream != null)
            {
                return new SerialStreamViewModel(this, serialStream);
            }
            throw new NotSupportedException("Unsupported stream type");
        }

        #endregion

        #region Data

        const string s_logSource = "StreamsRootViewModel";
        private readonly ISetupNavigator m_navigator;
        private readonly ICollectionView m_streamsView;

        #endregion
    }
}
