/*
 * Two view models sit between WPF bindings and the stream setup model. CanPacketViewModel mirrors
 * a CanPacket's contents, including the contents nested inside multiplexed regions, as a flat
 * observable list of row view models. Change events from the packet, its regions and its sequences
 * only mark that list dirty. A dispatcher callback, or the next read of Contents, then rebuilds
 * the whole list and restores the selection held by a sorted ListCollectionView. IOStreamViewModel
 * is the abstract base for stream view models: it exposes port, direction and dongle-protection
 * state and turns protection changes into command enablement and property-change notifications.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.ViewModels;
using Microsoft.Win32;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    // ----------------------------------------------------------------------

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class CanPacketViewModel : ViewModelBase
    {
        /// <summary>
        /// Default view over m_contents. Its current item is the selected row: it enables the
        /// remove command, is restored after each rebuild, and is the row positioned by add, remove
        /// and Show.
        /// </summary>
        private ListCollectionView m_contentsView;

#region Construction 

        /// <summary>
        /// Commands are created before the view's CurrentChanged handler is attached and before
        /// UpdateCommands runs, because both set flags on them. DirtyContents only queues the first
        /// build, so the view exists before UpdateContents reads its current item.
        /// </summary>
        internal CanPacketViewModel
            (
            CanStreamViewModel stream, 
            CanPacket packet
            ) 
            : base(packet)
        {
            Stream = stream; 
            Packet = packet;

            Packet.Contents.CollectionChanged += Packet_Contents_CollectionChanged;
            Packet.LengthChanged += Packet_LengthChanged;
            Packet.NameChanged += Packet_NameChanged;
            DirtyContents();

            AddContentCommand = new ParameterlessCommand(OnAddContent);
            RemoveContentCommand = new ParameterCommand<CanPacketContentViewModel>(OnRemoveContent);

            m_contentsView = (ListCollectionView) CollectionViewSource.GetDefaultView(m_contents);
            m_contentsView.CustomSort = CanPacketContentComparer.Instance;
            m_contentsView.CurrentChanged += m_contentsView_CurrentChanged;
            m_contentsView.MoveCurrentToFirst();

            EditBitFieldsCommand = new ParameterlessCommand(EditBitFields);
            EditLayoutCommand = new ParameterlessCommand(EditLayout);
            ShowCanDescriptionsCommand = new ParameterlessCommand(ShowCanDescriptions);

            this.MapPropertyErrors(() => Length, () => Packet.Length);

            UpdateCommands();
        }

        /// <summary>
        /// m_contentsDirty is cleared first so that a rebuild already queued by DirtyContents finds
        /// nothing to do. UpdateContents would otherwise read m_contentsView after it has been
        /// nulled here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ( disposing )
            {
                m_contentsDirty = false;
                CleanUpContents();

                if (m_contentsView != null)
                {
                    m_contentsView.CurrentChanged -= m_contentsView_CurrentChanged;
                    m_contentsView = null;
                }

                this.RemovePropertyErrorsMapping(() => Length, () => Packet.Length, Packet);

                Packet.Contents.CollectionChanged -= Packet_Contents_CollectionChanged;
                Packet.LengthChanged -= Packet_LengthChanged;
                Packet.NameChanged -= Packet_NameChanged;
            }

            base.Dispose(disposing);
        }
#endregion Construction 

#region Data-Bound Members 

        public string Name
        {
            get { return Packet.Name; }
        }

        /// <summary>
        /// Reading forces any pending rebuild to run synchronously, so a binding never sees a stale
        /// list. The queued dispatcher call then finds the flag cleared and returns without work.
        /// </summary>
        public ObservableCollection<CanPacketContentViewModel> Contents
        {
            get
            {
                UpdateContents();
                return m_contents;
            }
        }

        public CanPacket Packet
        {
            get; private set;
        }

        public int Length 
        {
            get { return Packet.Length; }
            set { Packet.Length = value; }
        }

        public CanStreamViewModel Stream
        {
            get; private set;
        }

        /// <summary>
        /// Caps Length at 64, then counts groups of 8 rounded up: 20 gives 2 full groups plus
        /// remainder 4, so 3; 100 is capped to 64 and gives 8; 0 gives 0.
        /// </summary>
        public int RoundedUpNumberOfBytes
        {
            get
            {
                int bytes = Math.Min(Packet.Length, 64);
                int roundedUpBytes = bytes / 8;
                if (bytes % 8 != 0)
                {
                    roundedUpBytes++;
                }
                return roundedUpBytes;
            }
        }

        private bool m_bitFieldEditorVisible;

        /// <summary>
        /// Any real change, including to false, also hides the layout editor and the stream's CAN
        /// descriptions. The equality guard ends the recursion with LayoutEditorVisible: setting
        /// true while layout is open makes the layout setter call back here with false, which
        /// matches the stored false and returns.
        /// </summary>
        public bool BitFieldEditorVisible
        {
            get
            {
                return m_bitFieldEditorVisible;
            }
            set
            {
                if (m_bitFieldEditorVisible != value)
                {
                    LayoutEditorVisible = false;
                    Stream.CanDescriptionsVisible = false;
                    m_bitFieldEditorVisible = value;
                    this.OnPropertyChanged(() => BitFieldEditorVisible);
                }
            }
        }

        private bool m_layoutEditorVisible;

        /// <summary>
        /// Mirror of BitFieldEditorVisible, so at most one of the two editors, or the descriptions
        /// panel, is shown at a time.
        /// </summary>
        public bool LayoutEditorVisible
        {
            get
            {
                return m_layoutEditorVisible;
            }
            set
            {
                if (m_layoutEditorVisible != value)
                {
                    BitFieldEditorVisible = false;
                    Stream.CanDescriptionsVisible = false;
                    m_layoutEditorVisible = value;
                    this.OnPropertyChanged(() => LayoutEditorVisible);
                }
            }
        }

        /// <summary>
        /// True only for decode streams, the same case in which UpdateContents expands multiplexed
        /// regions and multiplex identifiers into their own rows.
        /// </summary>
        public bool DisplayMuxProperties
        {
            get { return (Stream.Stream.Direction == IOStreamDirection.Decode); }
        }
#endregion Data-Bound Members 

#region AddContentCommand 

        public ParameterlessCommand AddContentCommand
        {
            get; private set;
        }

        /// <summary>
        /// The prefix and the names of every channel key already in the setup are handed to the
        /// generator to produce the new channel's name.
        /// </summary>
        private void OnAddContent()
        {
            string name =
                NumberedNameGenerator.Generate
                (
                    StreamsResources.Prefix_CanChannel,
                    Packet.Setup.GetResourceKeys<ChannelKey>().Select(k => k.Name)
                );
            // Adding raises CollectionChanged, which queues a rebuild. The deferred selection
            // below reads Contents, which rebuilds first if still pending, so Single can find the
            // new row. Single throws unless exactly one row wraps the new channel.
            var newChannel = Packet.Contents.Add(name, PacketContentType.Channel);
            // After we leave this handler, we want to make the new channel visible in the data grid.
            Dispatcher.CurrentDispatcher.InvokeAsync(() => m_contentsView.MoveCurrentTo(Contents.Single(c => c.Content == newChannel)));
        }
#endregion AddContentCommand 

#region RemoveContentCommand 

        public ParameterCommand<CanPacketContentViewModel> RemoveContentCommand
        {
            get; private set;
        }

        /// <summary>
        /// The position is captured before removal because the rebuild replaces every row. After
        /// removing row 4 of 5, four rows remain and the deferred call selects min(4, 3) = 3. When
        /// no rows remain, nothing is selected.
        /// </summary>
        private void OnRemoveContent(CanPacketContentViewModel content)
        {
            int index = m_contentsView.CurrentPosition;

            // Removal triggers a rebuild whose own selection restore falls back to the first row.
            // The deferred call below then overrides that with the clamped old position.
            content.Remove();

            // After we leave this handler, we want to make some channel visible in the data grid.
            Dispatcher.CurrentDispatcher.InvokeAsync
            (
                () =>
                {
                    if (Contents.Any())
                    {
                        m_contentsView.MoveCurrentToPosition(Math.Min(index, (Contents.Count() - 1)));
                    }
                }
            );
        }
#endregion RemoveContentCommand 

#region EditBitFieldsCommand 

        public ParameterlessCommand EditBitFieldsCommand
        {
            get; private set;
        }

        /// <summary>
        /// Opening the bit-field editor through its setter also closes the layout editor and the
        /// descriptions panel.
        /// </summary>
        private void EditBitFields()
        {
            BitFieldEditorVisible = true;
        }
#endregion EditBitFieldsCommand 

#region EditLayoutCommand 

        public ParameterlessCommand EditLayoutCommand
        {
            get; private set;
        }

        private void EditLayout()
        {
            LayoutEditorVisible = true;
        }
#endregion EditLayoutCommand 

#region ShowCanDescriptionsCommand 

        public ParameterlessCommand ShowCanDescriptionsCommand
        {
            get; private set;
        }

        private void ShowCanDescriptions()
        {
            Stream.CanDescriptionsVisible = true;
        }
#endregion ShowCanDescriptionsCommand 

#region Public Methods 

        /// <summary>
        /// Does nothing when no row wraps the given content. A null element leaves the editors as
        /// they are. Otherwise the bit-field editor is opened when the element or any ancestor is a
        /// BitFieldChannel, and closed when none is.
        /// </summary>
        public void Show(PacketContent content, SetupElement element)
        {
            var contentVM = Contents.SingleOrDefault(vm => vm.Content == content);
            if ( contentVM != null )
            {
                m_contentsView.MoveCurrentTo(contentVM);
                if ( element != null )
                {
                    BitFieldEditorVisible = element.GetAncestors(includeSelf: true).OfType<BitFieldChannel>().Any();
                }
            }
        }
#endregion Public Methods 

#region Event Handlers 

        /// <summary>
        /// All three collection handlers just mark the list dirty, so a change at packet, region or
        /// sequence level leads to one full rebuild.
        /// </summary>
        void Packet_Contents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            DirtyContents();
        }

        void region_Sequences_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            DirtyContents();
        }

        void sequence_Contents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            DirtyContents();
        }
#endregion Event Handlers 

#region Private Methods 

        /// <summary>
        /// These lists record exactly the regions and sequences subscribed during the last rebuild,
        /// so CleanUpContents can detach from those same objects even after the packet has changed.
        /// </summary>
        private List<MultiplexedRegionContent> m_regions = new List<MultiplexedRegionContent>();
        private List<MultiplexSequence> m_sequences = new List<MultiplexSequence>();
        private ObservableCollection<CanPacketContentViewModel> m_contents = new ObservableCollection<CanPacketContentViewModel>();

        /// <summary>
        /// True while a rebuild is queued or pending. It is cleared by UpdateContents and Dispose.
        /// </summary>
        private bool m_contentsDirty;

        /// <summary>
        /// Coalesces changes: only the first change after a rebuild queues UpdateContents on the
        /// current thread's dispatcher. Three collection changes in one operation therefore cause a
        /// single rebuild.
        /// </summary>
        private void DirtyContents()
        {
            if (!m_contentsDirty)
            {
                m_contentsDirty = true;
                // Queued at Normal priority, as InvokeAsync does (which Mono's dispatcher lacks).
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)UpdateContents);
            }
        }

        /// <summary>
        /// Updates <see cref="Contents"/> based on the data in Packet.Contents.
        /// </summary>
        private void UpdateContents()
        {
            // The flag is cleared before rebuilding, so a re-entrant read of Contents during the
            // rebuild does not start a second one.
            if ( m_contentsDirty )
            {
                m_contentsDirty = false;
                // Captured before CleanUpContents, because clearing m_contents resets the view's
                // current item.
                var currentSelection = (CanPacketContentViewModel) m_contentsView.CurrentItem;

                CleanUpContents();

                // Decode packets are flattened. Each multiplexed region is replaced by the
                // contents of all its sequences, and each of those rows is given its sequence. The
                // region and sequence collections are subscribed so that nested changes also reach
                // DirtyContents.
                if ( Stream.Stream.Direction == IOStreamDirection.Decode )
                {
                    foreach ( var content in Packet.Contents )
                    {
                        var region = content as MultiplexedRegionContent;
                        if ( region != null )
                        {
                            m_regions.Add(region);
                            region.Sequences.CollectionChanged += region_Sequences_CollectionChanged;
                            foreach ( var sequence in region.Sequences )
                            {
                                m_sequences.Add(sequence);
                                sequence.Contents.CollectionChanged += sequence_Contents_CollectionChanged;
                                foreach ( var subContent in sequence.Contents )
                                {
                                    var bitField = subContent as DecodeBitFieldChannelContent;
                                    if ( bitField != null )
                                    {
                                        m_contents.Add(new DecodeBitFieldCanPacketContentViewModel(this, sequence, bitField));
                                    }
                                    else
                                    {
                                        m_contents.Add(new DecodeGenericCanPacketContentViewModel(this, sequence, subContent));
                                    }
                                }
                            }
                        }
                        else
                        {
                            var bitField = content as DecodeBitFieldChannelContent;
                            if ( bitField != null )
                            {
                                m_contents.Add(new DecodeBitFieldCanPacketContentViewModel(this, bitField));
                            }
                            else
                            {
                                var muxIdentifier = content as MultiplexIdentifierContent;
                                if (muxIdentifier != null)
                                {
                                    m_contents.Add(new DecodeIdentifierCanPacketContentViewModel(this, muxIdentifier));
                                }
                                else
                                {
                                    m_contents.Add(new DecodeGenericCanPacketContentViewModel(this, content));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Encode packets have no multiplex handling. Every top-level content becomes a
                    // bit-field row or a generic row.
                    foreach ( var content in Packet.Contents )
                    {
                        var bitField = content as EncodeBitFieldChannelContent;
                        if ( bitField != null )
                        {
                            m_contents.Add(new EncodeBitFieldCanPacketContentViewModel(this, bitField));
                        }
                        else
                        {
                            m_contents.Add(new EncodeGenericCanPacketContentViewModel(this, content));
                        }
                    }
                }

                // Restores the selection: first by the same underlying content object, then by the
                // first row with an equal name (for replaced objects), else the first row. Without
                // a previous selection, the first row is chosen.
                if ( currentSelection != null )
                {
                    var newSelection = m_contents.SingleOrDefault(c => c.Content == currentSelection.Content);
                    if ( newSelection == null )
                    {
                        newSelection = m_contents.FirstOrDefault(c => c.Name == currentSelection.Name);
                    }
                    if ( newSelection != null )
                    {
                        m_contentsView.MoveCurrentTo(newSelection);
                    }
                    else
                    {
                        m_contentsView.MoveCurrentToFirst();
                    }
                }
                else
                {
                    m_contentsView.MoveCurrentToFirst();
                }
            }
        }

        /// <summary>
        /// Custom sort for the rows, ascending by content start position. Rows that tie on start
        /// and belong to two different multiplex sequences are ordered by each sequence's first
        /// identifier value, with 0 for a sequence without identifiers. Any other tie compares as
        /// equal.
        /// </summary>
        private class CanPacketContentComparer : IComparer
        {
            public static readonly CanPacketContentComparer Instance = new CanPacketContentComparer();

            public int Compare(object x, object y)
            {
                var cpcX = (CanPacketContentViewModel) x;
                var cpcY = (CanPacketContentViewModel) y;
                int value = 0;
                // Reference comparison. The same row compared with itself returns 0 without
                // reading its content.
                if ( x != y )
                {
                    value = Comparer<int>.Default.Compare(cpcX.Content.Start, cpcY.Content.Start);
                    if ( value == 0 )
                    {
                        // Example: two rows both start at 8; sequence X's first identifier is 3
                        // and Y's is 1, so Compare returns positive and Y's row sorts first.
                        var muxSequenceX = cpcX.Content.Parent as MultiplexSequence;
                        var muxSequenceY = cpcY.Content.Parent as MultiplexSequence;
                        if ( muxSequenceX != null && muxSequenceY != null && muxSequenceX != muxSequenceY )
                        {
                            // We've found two contents in a CAN packet that start at the same index.  Since they have the same start, they are
                            // contained within mux sequences, and the differ in mux sequence, we want fairly ordering of the two channels based
                            // on mux sequence, rather than arbitrary ordering based on comparison using the channel name.

                            int idX = muxSequenceX.Identifiers.Any() ? muxSequenceX.Identifiers.First().Value : 0;
                            int idY = muxSequenceY.Identifiers.Any() ? muxSequenceY.Identifiers.First().Value : 0;
                            value = Comparer<int>.Default.Compare(idX, idY);
                        }
                    }
                }
                return value;
            }
        }

        /// <summary>
        /// Shared by rebuild and Dispose. It unsubscribes exactly the recorded sequences and
        /// regions, then empties the lists and the rows.
        /// </summary>
        private void CleanUpContents()
        {
            foreach ( var sequence in m_sequences )
            {
                sequence.Contents.CollectionChanged -= sequence_Contents_CollectionChanged;
            }
            m_sequences.Clear();
            foreach ( var region in m_regions )
            {
                region.Sequences.CollectionChanged -= region_Sequences_CollectionChanged;
            }
            m_regions.Clear();
            m_contents.Clear();
        }

        /// <summary>
        /// Unlike the name notification below, the Length notification is queued on the dispatcher
        /// rather than raised inside the packet's event.
        /// </summary>
        void Packet_LengthChanged(object sender, EventArgs e)
        {
            Dispatcher.CurrentDispatcher.InvokeAsync
            (
                () => this.OnPropertyChanged(() => Length)
            );
        }

        void Packet_NameChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(() => Name);
        }

        private void m_contentsView_CurrentChanged(object sender, EventArgs e)
        {
            UpdateCommands();
        }

        /// <summary>
        /// Adding needs an editable packet. Removing also needs a selected row. This is
        /// re-evaluated on every selection change.
        /// </summary>
        private void UpdateCommands()
        {
            bool isEditable = Packet.IsEditable;
            AddContentCommand.IsExecuteDisabled = !isEditable;
            RemoveContentCommand.IsExecuteDisabled = ( !isEditable || (m_contentsView.CurrentItem == null) );
        }
#endregion Private Methods 
    }

    // -------------------------------------------------------

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class IOStreamViewModel : ViewModelBase
    {
#region Construction 
        /// <summary>
        /// Commands are created before UpdateCanExecuteCommands sets their flags. After that, only
        /// IsProtectedChanged re-evaluates them.
        /// </summary>
        protected IOStreamViewModel(StreamsRootViewModel streamsViewModel, IOStream stream)
            : base(stream)
        {
            Streams = streamsViewModel;
            Stream = stream;
            Stream.IsProtectedChanged += Stream_IsProtectedChanged;

            ProtectCommand = new ParameterlessCommand(Protect);
            RemoveProtectionCommand = new ParameterlessCommand(RemoveProtection);
            UpdateCanExecuteCommands();
        }
#endregion Construction 

#region Data-Bindable Members 

        public StreamsRootViewModel Streams
        {
            get;
            private set;
        }

        public IOStream Stream
        {
            get;
            private set;
        }

        public abstract Type PortType
        {
            get;
        }

        /// <summary>
        /// Display name derived from the concrete subclass's PortType.
        /// </summary>
        public string PortTypeDisplayName
        {
            get
            {
                return ResourceKey.GetTypeDisplayName(PortType);
            }
        }

        private static readonly PropertyChangedEventArgs s_portPropertyChangedArgs =
            new PropertyChangedEventArgs("Port");

        public abstract Toolset.Setups.ResourceKey Port
        {
            get;
            set;
        }

        public ResourceFilter PortFilter
        {
            get;
            protected set;
        }

        public event EventHandler PortChanged;

        /// <summary>
        /// Also notifies AllowPortEditing, because that property depends on whether Port is null.
        /// </summary>
        protected virtual void OnPortChanged(EventArgs e)
        {
            if (PortChanged != null)
            {
                PortChanged(this, e);
            }
            this.OnPropertyChanged(s_portPropertyChangedArgs);
            this.OnPropertyChanged(s_allowPortEditingChangedArgs);
        }

        public abstract bool SupportsSubStreamSpecificTimeouts
        {
            get;
        }

        /// <summary>
        /// Opens the packet (and the content and element in it) for editing; a stream without a
        /// packet editor shows nothing more.
        /// </summary>
        public virtual void Show(Packet packet, PacketContent packetContent, SetupElement element)
        {
        }

        /// <summary>
        /// The getter throws for any direction other than Decode or Encode. The suppression covers
        /// a property that can throw. The result formats the stream type name with the localized
        /// direction text.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public string StreamInformation
        {
            get
            {
                string dirString;
                switch ( Stream.Direction )
                {
                    case IOStreamDirection.Decode:
                        dirString = StreamsResources.IOStreamDirection_Decode;
                        break;
                    case IOStreamDirection.Encode:
                        dirString = StreamsResources.IOStreamDirection_Encode;
                        break;
                    default:
                        {
                            throw new UnexpectedEnumValueException("Direction", (int) Stream.Direction, typeof(IOStreamDirection));
                        }
                }
                return String.Format(System.Globalization.CultureInfo.CurrentCulture, StreamsResources.StreamInformationFormat, Stream.TypeName, dirString);
            }
        }

        private static readonly PropertyChangedEventArgs s_allowEditingChangedArgs =
            new PropertyChangedEventArgs("AllowEditing");

        /// <summary>
        /// Requires an editable stream that is either unprotected or protected with a code matching
        /// the dongle.
        /// </summary>
        public bool AllowEditing
        {
            get
            {
                return (Stream.IsEditable && ( !Stream.IsProtected || Stream.ProtectionCodeMatchesDongle) );
            }
        }

        private static readonly PropertyChangedEventArgs s_allowPortEditingChangedArgs =
            new PropertyChangedEventArgs("AllowPortEditing");

        /// <summary>
        /// Does not check IsEditable. A null port allows editing even on a protected stream whose
        /// code does not match, so an unassigned port can still be set.
        /// </summary>
        public bool AllowPortEditing
        {
            get
            {
                return ( !Stream.IsProtected || Stream.ProtectionCodeMatchesDongle || this.Port == null );
            }
        }

        private static readonly PropertyChangedEventArgs s_showStreamContentsChangedArgs =
            new PropertyChangedEventArgs("ShowStreamContents");

        public bool ShowStreamContents
        {
            // Used to customize UI for CAN -- Not ideal.
            get
            {
                // True only for CAN streams the user may open, meaning unprotected ones or ones
                // whose protection matches the dongle.
                return ( ( Stream is CanStream ) && ( !Stream.IsProtected || Stream.ProtectionCodeMatchesDongle ) );
            }
        }

        private static readonly PropertyChangedEventArgs s_allowChangesToProtectionChangedArgs =
            new PropertyChangedEventArgs("AllowChangesToProtection");

        /// <summary>
        /// True exactly when ProtectCommand or RemoveProtectionCommand is enabled. Protect needs an
        /// editable, unprotected stream with a dongle code present; remove needs an editable,
        /// protected stream whose code matches the dongle.
        /// </summary>
        public bool AllowChangesToProtection
        {
            get
            {
                bool canRemove = Stream.IsProtected && Stream.ProtectionCodeMatchesDongle;
                bool canProtect = !Stream.IsProtected && Stream.DongleProtectionCodeExists;
                if ( Stream.IsEditable )
                {
                    if ( canRemove || canProtect )
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }

        public ParameterlessCommand ProtectCommand
        {
            get; private set;
        }

        /// <summary>
        /// Re-checks the disabled flag, so invoking the handler directly while the command is
        /// disabled does nothing.
        /// </summary>
        private void Protect()
        {
            if ( !ProtectCommand.IsExecuteDisabled )
            {
                Stream.Protect();
            }
        }

        public ParameterlessCommand RemoveProtectionCommand
        {
            get; private set;
        }

        private void RemoveProtection()
        {
            if ( !RemoveProtectionCommand.IsExecuteDisabled )
            {
                Stream.RemoveProtection();
            }
        }
#endregion Data-Bindable Members 

#region Private Methods 

        /// <summary>
        /// Each command is disabled on a read-only stream. Protect is also disabled when already
        /// protected or when no dongle code exists. Remove is also disabled when unprotected or
        /// when the code does not match the dongle.
        /// </summary>
        private void UpdateCanExecuteCommands()
        {
            bool readOnly = !Stream.IsEditable;
            bool isProtected = Stream.IsProtected;
            ProtectCommand.IsExecuteDisabled = ( readOnly || isProtected || !Stream.DongleProtectionCodeExists );
            RemoveProtectionCommand.IsExecuteDisabled = ( readOnly || !isProtected || !Stream.ProtectionCodeMatchesDongle );
        }

        /// <summary>
        /// A protection change refreshes both commands and raises change notifications for the four
        /// properties derived from IsProtected.
        /// </summary>
        void Stream_IsProtectedChanged(object sender, EventArgs e)
        {
            UpdateCanExecuteCommands();
            this.OnPropertyChanged(s_allowEditingChangedArgs);
            this.OnPropertyChanged(s_allowPortEditingChangedArgs);
            this.OnPropertyChanged(s_showStreamContentsChangedArgs);
            this.OnPropertyChanged(s_allowChangesToProtectionChangedArgs);
        }
#endregion Private Methods 
    }
}
