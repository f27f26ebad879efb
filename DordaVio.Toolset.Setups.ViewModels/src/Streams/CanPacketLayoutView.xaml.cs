/*
 * Draws a CAN packet's contents as colored bit cells on an 8×8 grid whose rows are bytes and whose
 * columns run from bit 7 to bit 0, with header and bit-number overlays on top. When the
 * DataContext becomes a CanPacketViewModel, the control subscribes to the packet's and each
 * content's change events, keeps its own list of tracked contents, and rebuilds the signal cells,
 * the overlay cells or both, depending on which event fired. In decode streams, multiplexed
 * contents are shown only when their mux index equals SelectedMuxIndex. UpdateMuxIndexes gathers
 * the distinct, sorted indexes and selects the first. The CODE_ANALYSIS symbol keeps the
 * conditional SuppressMessage attribute in the build.
 */
#define CODE_ANALYSIS

#region Using directives

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DordaVio.Toolset.Setups.Streams;

#endregion

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// Interaction logic for CanPacketLayoutView.xaml
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public partial class CanPacketLayoutView : UserControl
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CanPacketLayoutView"/> class.
        /// </summary>
        public CanPacketLayoutView()
        {
            // Created before InitializeComponent, so anything the XAML binds to during
            // initialization finds a collection rather than null.
            MuxIndexes = new System.Collections.ObjectModel.ObservableCollection<int>();

            this.InitializeComponent();

            // Nothing is drawn until a DataContext arrives; every later rebuild starts from this
            // handler or from the events it subscribes.
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(this.CanPacketLayoutView_DataContextChanged);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the mux indexes.
        /// </summary>
        /// <value>
        /// The mux indexes.
        /// </value>
        public System.Collections.ObjectModel.ObservableCollection<int> MuxIndexes
        {
            // The instance is set only in the constructor and is later only cleared and refilled,
            // so bindings keep pointing at the same collection.
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show mux indexes.
        /// </summary>
        /// <value>
        /// <c>true</c> if show mux indexes; otherwise, <c>false</c>.
        /// </value>
        public bool ShowMuxIndexes
        {
            // The property is registered read-only, so the getter reads through the key's
            // DependencyProperty and the setter must pass the key itself.
            get { return (bool)this.GetValue(CanPacketLayoutView.ShowMuxIndexesProperty.DependencyProperty); }

            private set
            {
                if (value != this.ShowMuxIndexes)
                {
                    this.SetValue(CanPacketLayoutView.ShowMuxIndexesProperty, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected mux index.
        /// </summary>
        /// <value>
        /// The selected mux index.
        /// </value>
        public int SelectedMuxIndex
        {
            get { return (int)this.GetValue(CanPacketLayoutView.SelectedMuxIndexProperty); }

            set
            {
                // A real change goes through SetValue, which runs OnSelectedMuxIndexChanged
                // through the callback registered in the property metadata.
                if (value != this.SelectedMuxIndex)
                {
                    this.SetValue(CanPacketLayoutView.SelectedMuxIndexProperty, value);
                }
            }
        }

        #endregion

        #region CanPacketLayoutView Members

        #region Events Handlers

        /// <summary>
        /// The static metadata callback only forwards to the instance overload on the owning
        /// control.
        /// </summary>
        private static void OnSelectedMuxIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CanPacketLayoutView)d).OnSelectedMuxIndexChanged(e);
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "e")]
        private void OnSelectedMuxIndexChanged(DependencyPropertyChangedEventArgs e)
        {
            // UpdateMuxIndexes sets SelectedMuxIndex while this flag is raised; every caller then
            // rebuilds the signals, which work out visibility themselves, so touching cells here
            // would be wasted work.
            if (!this.m_isUpdating)
            {
                // Visibility is changed in place on the existing signal cells rather than by
                // rebuilding them; overlay cells hold header or cell view models and are passed
                // over.
                foreach (var signal in this.layoutGrid.Children.OfType<ContentControl>().Select(c => c.Content).OfType<SignalViewModel>())
                {
                    // Signals that are not multiplexed carry a null MuxIndex and keep their
                    // visibility.
                    if (signal.MuxIndex != null)
                    {
                        signal.Visibility = this.SelectedMuxIndex == signal.MuxIndex.Value ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }

        }

        private void CanPacketLayoutView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // ToList takes a copy because RemoveContents removes from m_contents while
            // enumerating; this drops the old contents' subscriptions before the context is
            // swapped.
            this.RemoveContents(this.m_contents.ToList());

            if (this.m_packet != null)
            {
                this.m_packet.Contents.CollectionChanged -= this.Contents_CollectionChanged;
                this.m_packet.Packet.EndiannessChanged -= this.Packet_EndiannessChanged;
                this.m_packet.Packet.BitNumberingChanged -= this.Packet_BitNumberingChanged;
                this.m_packet.Packet.LengthChanged -= this.Packet_LengthChanged;
            }

            // The cast is direct, so a DataContext of any other non-null type throws here.
            this.m_packet = (CanPacketViewModel)this.DataContext;

            if (this.m_packet != null)
            {
                this.m_packet.Contents.CollectionChanged += new NotifyCollectionChangedEventHandler(this.Contents_CollectionChanged);
                this.m_packet.Packet.EndiannessChanged += new EventHandler(this.Packet_EndiannessChanged);
                this.m_packet.Packet.BitNumberingChanged += new EventHandler(this.Packet_BitNumberingChanged);
                this.m_packet.Packet.LengthChanged += new EventHandler(this.Packet_LengthChanged);
                this.AddContents(this.m_packet.Contents);
                this.UpdateMuxIndexes();
                this.UpdateSignalsAndOverlays();
            }
            else
            {
                // With no packet the grid is emptied outright; m_signals and m_overlays still hold
                // stale cells, but UpdateSignalsAndOverlays clears both lists before any new cells
                // are placed.
                this.layoutGrid.Children.Clear();
                this.MuxIndexes.Clear();
                this.ShowMuxIndexes = false;
            }
        }

        private void Contents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Move has no case: contents are drawn sorted by Start, so order in the collection
            // does not matter and only the refresh below runs.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems != null)
                    {
                        this.AddContents(e.NewItems.Cast<CanPacketContentViewModel>());
                    }

                    break;

                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems != null)
                    {
                        this.RemoveContents(e.OldItems.Cast<CanPacketContentViewModel>());
                    }

                    break;

                case NotifyCollectionChangedAction.Reset:
                    // Reset carries no item lists, so every tracked content is dropped and
                    // unsubscribed.
                    this.RemoveContents(this.m_contents.ToList());
                    break;

                case NotifyCollectionChangedAction.Replace:
                    if (e.OldItems != null)
                    {
                        this.RemoveContents(e.OldItems.Cast<CanPacketContentViewModel>());
                    }

                    if (e.NewItems != null)
                    {
                        this.AddContents(e.NewItems.Cast<CanPacketContentViewModel>());
                    }

                    break;
            }

            // Mux indexes are recomputed first, so the full rebuild that follows computes
            // visibility from the new SelectedMuxIndex.
            this.UpdateMuxIndexes();
            this.UpdateSignalsAndOverlays();
        }

        /// <summary>
        /// Each tracked content is subscribed so that a change to its name, start or length redraws
        /// the signal cells.
        /// </summary>
        private void AddContents(IEnumerable<CanPacketContentViewModel> contents)
        {
            foreach (CanPacketContentViewModel content in contents)
            {
                this.m_contents.Add(content);
                content.NameChanged += new EventHandler(this.content_NameChanged);
                content.Content.StartChanged += new EventHandler(this.Content_StartChanged);
                content.Content.LengthChanged += new EventHandler(this.Content_LengthChanged);
            }
        }

        private void RemoveContents(IEnumerable<CanPacketContentViewModel> contents)
        {
            foreach (CanPacketContentViewModel content in contents)
            {
                this.m_contents.Remove(content);
                // A new delegate still unsubscribes the earlier one, because delegate equality
                // compares target and method.
                content.NameChanged -= new EventHandler(this.content_NameChanged);
                content.Content.StartChanged -= new EventHandler(this.Content_StartChanged);
                content.Content.LengthChanged -= new EventHandler(this.Content_LengthChanged);
            }
        }

        /// <summary>
        /// Name, start and length affect only the signal cells, so the overlays are left in place.
        /// </summary>
        private void content_NameChanged(object sender, EventArgs e)
        {
            this.UpdateSignals();
        }

        private void Content_StartChanged(object sender, EventArgs e)
        {
            this.UpdateSignals();
        }

        private void Content_LengthChanged(object sender, EventArgs e)
        {
            this.UpdateSignals();
        }

        /// <summary>
        /// Bit numbering decides which row a byte lands on and how the overlay cells are numbered,
        /// so both layers are rebuilt.
        /// </summary>
        private void Packet_BitNumberingChanged(object sender, EventArgs e)
        {
            this.UpdateSignalsAndOverlays();
        }

        private void Packet_EndiannessChanged(object sender, EventArgs e)
        {
            this.UpdateSignalsAndOverlays();
        }

        private void Packet_LengthChanged(object sender, EventArgs e)
        {
            // The flag is true for little endian with bit numbering following endianness. In that
            // mode signal rows and overlay numbers are counted from RoundedUpNumberOfBytes, so
            // signals are rebuilt too. Otherwise signal rows depend on Start alone, and only the
            // overlays, whose validity marks depend on length, are redrawn.
            bool noLengthLayoutAffect = this.m_packet.Packet.Endianness == Endianness.Little
                                        && this.m_packet.Packet.BitNumbering == CanBitNumbering.FollowsEndianness;

            if (noLengthLayoutAffect)
            {
                this.UpdateSignalsAndOverlays();
            }
            else
            {
                this.UpdateOverlays();
            }
        }

        #endregion

        #region Others Members

        private void UpdateSignalsAndOverlays()
        {
            // Clearing the whole grid and both lists means the removal loops in UpdateSignals and
            // UpdateOverlays find nothing left to remove.
            this.layoutGrid.Children.Clear();
            this.m_overlays.Clear();
            this.m_signals.Clear();

            this.UpdateSignals();
            this.UpdateOverlays();
        }

        private void UpdateMuxIndexes()
        {
            // Raised so that setting SelectedMuxIndex below does not make the change callback walk
            // the cells.
            this.m_isUpdating = true;

            this.MuxIndexes.Clear();

            List<int> muxIndexes = new List<int>();

            // Only decode contents with a mux index count, and Contains keeps each index once; for
            // indexes 3, 1, 3 the list becomes 1, 3 and 1 is selected.
            foreach (DecodeCanPacketContentViewModel content in this.m_contents.OfType<DecodeCanPacketContentViewModel>().Where(c => c.MuxIndex.HasValue))
            {
                if (!muxIndexes.Contains(content.MuxIndex.Value))
                {
                    muxIndexes.Add(content.MuxIndex.Value);
                }
            }

            if (muxIndexes.Any())
            {
                muxIndexes.Sort();
                this.MuxIndexes.AddRange(muxIndexes);
                this.SelectedMuxIndex = muxIndexes.First();
                this.ShowMuxIndexes = true;
            }
            else
            {
                // -1 matches the property's default value and equals no real mux index.
                this.SelectedMuxIndex = -1;
                this.ShowMuxIndexes = false;
            }

            this.m_isUpdating = false;
        }

        /// <summary>
        /// Only the previous signal cells are removed, so this can run alone when a content changes
        /// without disturbing the overlays.
        /// </summary>
        private void UpdateSignals()
        {
            foreach (ContentControl contentControl in this.m_signals)
            {
                this.layoutGrid.Children.Remove(contentControl);
            }

            this.m_signals.Clear();

            // One half-transparent brush per content in Start order, wrapping with modulo when
            // there are more contents than standard colors.
            List<SolidColorBrush> brushes = ColorExtensions.StandardColors.Select(c => new SolidColorBrush(c) { Opacity = 0.5 }).ToList();

            int brushIndex = 0;

            bool isLittleEndian = this.m_packet.Packet.Endianness == Endianness.Little;
            bool noLengthLayoutAffect = isLittleEndian && this.m_packet.Packet.BitNumbering == CanBitNumbering.FollowsEndianness;
            int numberOfBytes = this.m_packet.RoundedUpNumberOfBytes;

            foreach (CanPacketContentViewModel content in this.m_contents.OrderBy(c => c.Content.Start))
            {
                Visibility contentVisibility = Visibility.Visible;
                int? muxIndex = null;

                // In decode streams every content is cast to DecodeCanPacketContentViewModel, so
                // contents of another type would throw here.
                if (this.m_packet.Stream.Stream.Direction == IOStreamDirection.Decode)
                {
                    DecodeCanPacketContentViewModel decodeContent = (DecodeCanPacketContentViewModel)content;

                    if (decodeContent.MuxType == CanPacketContentMuxType.Multiplexed)
                    {
                        muxIndex = decodeContent.MuxIndex;
                        // A multiplexed content whose MuxIndex is null never equals the selected
                        // index and is collapsed.
                        contentVisibility = this.SelectedMuxIndex == muxIndex ? Visibility.Visible : Visibility.Collapsed;
                    }
                }

                int row;

                if (noLengthLayoutAffect)
                {
                    // Rows count up from the bottom byte: with 8 bytes, Start 0 gives row 7 and
                    // Start 20 gives 8 − 2 − 1 = 5. Contents are sorted by Start, so once a row
                    // goes negative every later one would too, and the whole loop stops.
                    row = numberOfBytes - content.Content.Start / CanPacketLayoutView.s_numberOfBitsInAByte - 1;

                    if (row < 0)
                    {
                        break;
                    }
                }
                else
                {
                    // Rows here are plain byte indexes, so Start 20 gives row 2; beyond row 7
                    // every later content is also off the grid and the loop stops.
                    row = content.Content.Start / CanPacketLayoutView.s_numberOfBitsInAByte;

                    if (row > CanPacketLayoutView.s_numberOfBitsInAByte - 1)
                    {
                        break;
                    }
                }

                // Column works out to 8 − startOffset, which puts bit 7 in column 1 and bit 0 in
                // column 8; column 0 and row 0 are kept for headers, which is why the row is
                // written as row + 1.
                int startOffset = content.Content.Start % 8;
                bool isContentStart = true;

                for (int bitIndex = 0; bitIndex < content.Content.Length; bitIndex++)
                {
                    bool isContentEnd = bitIndex == content.Content.Length - 1;

                    string name = string.Empty;
                    string toolTip = content.Name;

                    // The label appears only on a bit-7 cell, the leftmost in its row, or on the
                    // content's last bit; every cell still gets the name as its tooltip.
                    if (startOffset == 7 || isContentEnd)
                    {
                        name = content.Name;
                    }

                    ContentControl cell = new ContentControl
                                              {
                                                  Content = new SignalViewModel(
                                                          name,
                                                          toolTip,
                                                          isContentStart,
                                                          isContentEnd,
                                                          isLittleEndian,
                                                          brushes[brushIndex % brushes.Count],
                                                          muxIndex,
                                                          contentVisibility)
                                              };

                    cell.SetValue(Grid.ZIndexProperty, CanPacketLayoutView.s_signalsZIndex);

                    cell.SetValue(Grid.ColumnProperty, CanPacketLayoutView.s_numberOfBitsInAByte - 1 - startOffset + 1);
                    cell.SetValue(Grid.RowProperty, row + 1);

                    this.layoutGrid.Children.Add(cell);
                    this.m_signals.Add(cell);

                    // After bit 7 the offset wraps to bit 0 of the next byte, one row up for
                    // little endian and one row down otherwise. For example, little endian Start
                    // 6, Length 4 fills bits 6 and 7 in row r, then bits 0 and 1 in row r − 1. The
                    // breaks below cut only this content short at the grid edge.
                    startOffset++;

                    if (startOffset > 7)
                    {
                        startOffset = 0;

                        if (isLittleEndian)
                        {
                            row--;

                            if (row < 0)
                            {
                                break;
                            }
                        }
                        else
                        {
                            row++;

                            if (row > 7)
                            {
                                break;
                            }
                        }
                    }

                    isContentStart = false;
                }

                // The brush advances for every content, collapsed ones included, so colors stay
                // the same when another mux index is selected.
                brushIndex++;
            }
        }

        /// <summary>
        /// Rebuilds the corner header, the bit headers across row 0, the byte headers down column 0
        /// and one numbered cell per bit, all above the signal cells.
        /// </summary>
        private void UpdateOverlays()
        {
            foreach (ContentControl contentControl in this.m_overlays)
            {
                this.layoutGrid.Children.Remove(contentControl);
            }

            this.m_overlays.Clear();

            this.AddOverlay(new HeaderViewModel(), 0, 0);

            for (int displayedByte = CanPacketLayoutView.s_numberOfBitsInAByte - 1
                 ; displayedByte >= 0
                 ; displayedByte--)
            {
                // Column is 8 − displayedByte, which matches the signal cells: bit 7 goes to
                // column 1 and bit 0 to column 8.
                this.AddOverlay(new HeaderViewModel(displayedByte), 0, CanPacketLayoutView.s_numberOfBitsInAByte - 1 - displayedByte + 1);
            }

            int numberOfBytes = this.m_packet.RoundedUpNumberOfBytes;
            bool noLengthLayoutAffect = this.m_packet.Packet.Endianness == Endianness.Little
                                        && this.m_packet.Packet.BitNumbering == CanBitNumbering.FollowsEndianness;

            for (int row = 0; row < CanPacketLayoutView.s_numberOfBitsInAByte; row++)
            {
                this.AddOverlay(new HeaderViewModel(row), row + 1, 0);

                for (int column = CanPacketLayoutView.s_numberOfBitsInAByte - 1
                     ; column >= 0
                     ; column--)
                {
                    // Rows at or past RoundedUpNumberOfBytes lie outside the packet and are marked
                    // invalid.
                    bool isValid = row < numberOfBytes;
                    string content;

                    if (noLengthLayoutAffect)
                    {
                        if (isValid)
                        {
                            // Bits are numbered from the bottom byte: with 8 bytes, row 0 column 7
                            // gives 63 and row 7 column 0 gives 0; with 2 bytes, row 0 column 0
                            // gives 8.
                            int index = 8 * (numberOfBytes - 1 - row) + column;
                            content = index.ToString(CultureInfo.CurrentCulture);
                        }
                        else
                        {
                            content = "-";
                        }
                    }
                    else
                    {
                        // Bits are numbered top-down here, so row 2 column 3 gives 19, and rows
                        // outside the packet still get numbers.
                        content = (8 * row + column).ToString(CultureInfo.CurrentCulture);
                    }

                    this.AddOverlay(new CellViewModel(row, column, content, isValid), row + 1, CanPacketLayoutView.s_numberOfBitsInAByte - 1 - column + 1);
                }
            }
        }

        /// <summary>
        /// Overlay cells sit at the higher z-index above the signal cells and are tracked so
        /// UpdateOverlays can remove them alone.
        /// </summary>
        private void AddOverlay(object content, int row, int column)
        {
            ContentControl cell = new ContentControl { Content = content };
            cell.SetValue(Grid.ZIndexProperty, CanPacketLayoutView.s_overlaysZIndex);

            cell.SetValue(Grid.RowProperty, row);
            cell.SetValue(Grid.ColumnProperty, column);

            this.layoutGrid.Children.Add(cell);
            this.m_overlays.Add(cell);
        }

        #endregion

        #region Fields

        /// <summary>
        /// Signal cells are drawn beneath the header and bit-number overlays.
        /// </summary>
        private const int s_signalsZIndex = 0;
        private const int s_overlaysZIndex = 1;
        /// <summary>
        /// Also used as the grid's row count, so at most 8 bytes are drawn.
        /// </summary>
        private const int s_numberOfBitsInAByte = 8;

        /// <summary>
        /// <see cref="ShowMuxIndexesProperty"/>.
        /// </summary>
        private static readonly DependencyPropertyKey ShowMuxIndexesProperty = DependencyProperty.RegisterReadOnly(
                "ShowMuxIndexes",
                typeof(bool),
                typeof(CanPacketLayoutView),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// <see cref="SelectedMuxIndexProperty"/>.
        /// </summary>
        private static readonly DependencyProperty SelectedMuxIndexProperty = DependencyProperty.Register(
                "SelectedMuxIndex",
                typeof(int),
                typeof(CanPacketLayoutView),
                new FrameworkPropertyMetadata(-1, CanPacketLayoutView.OnSelectedMuxIndexChanged));

        /// <summary>
        /// Kept so the old packet's events can be unsubscribed when the DataContext changes.
        /// </summary>
        private CanPacketViewModel m_packet;
        /// <summary>
        /// Contents currently subscribed to; the mux indexes and signal cells are built from this
        /// list.
        /// </summary>
        private List<CanPacketContentViewModel> m_contents = new List<CanPacketContentViewModel>();
        /// <summary>
        /// Signal and overlay cells are tracked apart so either layer can be removed from
        /// layoutGrid without touching the other.
        /// </summary>
        private List<ContentControl> m_signals = new List<ContentControl>();
        private List<ContentControl> m_overlays = new List<ContentControl>();
        /// <summary>
        /// True only while UpdateMuxIndexes runs, to mute the SelectedMuxIndex change callback.
        /// </summary>
        private bool m_isUpdating;

        #endregion
        #endregion
    }
}
