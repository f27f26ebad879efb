/*
 * Defines an abstract piece of packet content whose start, length, comment and editability are
 * kept in smart properties, so their changes go through undo tokens and change callbacks. Start,
 * length and comment are saved behind a version number. After initialization or a usage change,
 * the content finds its owning Packet, either as its direct parent or through a MultiplexSequence
 * inside a MultiplexedRegionContent. From that packet it works out an effective start and end.
 * Start or length changes recompute those positions and, outside undo/redo, may move the content
 * to another region and sequence; validation checks the length and that the effective range fits
 * the parent's range.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Toolset;
using DataType = DordaVio.Toolset.DataType;

namespace DordaVio.Toolset.Setups.Streams
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class PacketContent : SetupElement
    {
        #region Private Data

        /// <summary>
        /// Written first by Serialize; Deserialize rejects any larger number, and for version 1
        /// streams it skips reading the comment.
        /// </summary>
        private const int s_currentVersion = 2;

        /// <summary>
        /// The change callback raises IsEditableChanged. Unlike the other three properties, this
        /// one is neither written by Serialize nor read by Deserialize.
        /// </summary>
        private static readonly SmartProperty<bool, PacketContent> s_isEditable = CreateProperty<bool, PacketContent>
            (content => content.IsEditable, new SmartPropertyData<PacketContent, bool>
                 (delegate(PacketContent content, bool isEditable)
                  {
                      content.OnIsEditableChanged(EventArgs.Empty);
                  }));

        /// <summary>
        /// The change callback runs OnStartChanged, which after initialization recomputes
        /// EffectiveStart/EffectiveEnd.
        /// </summary>
        private static readonly SmartProperty<int, PacketContent> s_start = CreateProperty<int, PacketContent>
            (content => content.Start, new PersistedIntegerData<PacketContent>(
                 delegate(PacketContent content, int start)
                 {
                     content.OnStartChanged(EventArgs.Empty);
                 }));

        private static readonly SmartProperty<int, PacketContent> s_length = CreateProperty<int, PacketContent>
            (content => content.Length, new PersistedIntegerData<PacketContent>(
                 delegate(PacketContent content, int length)
                 {
                     content.OnLengthChanged(EventArgs.Empty);
                 }));

        private static readonly SmartProperty<string, PacketContent> s_comment = CreateProperty<string, PacketContent>
            (content => content.Comment, new PersistedStringData<PacketContent>(
                 delegate(PacketContent content, string comment)
                 {
                     content.OnCommentChanged(EventArgs.Empty);
                 }));

        /// <summary>
        /// Position that the packet resolves from Start; stays 0 until a Packet has been found.
        /// </summary>
        private int m_effectiveStart;
        /// <summary>
        /// Inclusive end: EffectiveStart + Length - 1, so an effective start of 8 with Length 4
        /// gives 11.
        /// </summary>
        private int m_effectiveEnd;
        /// <summary>
        /// Set by ObtainPacket. m_region is set only when Parent is a MultiplexSequence whose
        /// parent is a MultiplexedRegionContent, and m_packet then comes from that region's parent.
        /// </summary>
        private Packet m_packet;
        private MultiplexedRegionContent m_region;
        private MultiplexSequence m_sequence;
        private static readonly PropertyChangedEventArgs s_startChangedEventArgs = new PropertyChangedEventArgs("Start");
        private static readonly PropertyChangedEventArgs s_lengthChangedEventArgs = new PropertyChangedEventArgs("Length");
        private static readonly PropertyChangedEventArgs s_effectiveStartPropertyChangedArgs = new PropertyChangedEventArgs("EffectiveStart");
        private static readonly PropertyChangedEventArgs s_effectiveEndPropertyChangedArgs = new PropertyChangedEventArgs("EffectiveEnd");

        #endregion Private Data

        #region Events

        public event EventHandler IsEditableChanged;
        public event EventHandler StartChanged;
        public event EventHandler EffectiveStartChanged;
        public event EventHandler EffectiveEndChanged;
        public event EventHandler LengthChanged;
        public event EventHandler CommentChanged;

        #endregion Events

        #region Initializing

        /// <summary>
        /// Editable is set to true, Length to 1 and Comment to an empty string; Start is not given
        /// a value here.
        /// </summary>
        protected PacketContent(bool measuresAreInBits)
        {
            MeasuresAreInBits = measuresAreInBits;

            s_isEditable.SetValue(this, true);
            s_length.SetValue(this, 1);
            s_comment.SetValue(this, String.Empty);
        }

        #endregion Initializing
        #region Deserialization/Serialization

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version comes before the base data, matching the write order in Serialize.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            s_start.Read(this, reader);
            s_length.Read(this, reader);
            if (version > 1) // In version 1 there was no comment
            {
                s_comment.Read(this, reader);
            }
            else
            {
                // Clears the comment so that reading an older stream does not keep a comment from
                // an earlier state.
                s_comment.SetValue(this, String.Empty);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The order here (version, base, start, length, comment) must stay the same as the
            // read order in Deserialize.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_start.Write(this, writer);
            s_length.Write(this, writer);
            s_comment.Write(this, writer);
        }

        #endregion Deserialization/Serialization
        #region Public/Protected Properties

        /// <summary>
        /// Decides whether Length is compared against the F64 size in bits or in bytes during
        /// OnValidate.
        /// </summary>
        protected bool MeasuresAreInBits
        {
            get; private set;
        }

        public bool IsEditable
        {
            // Reports false whenever the parent locks this content, whatever the stored flag
            // holds.
            get { return !LockedByParent && s_isEditable.GetValue(this); }
            internal set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // An undo entry is recorded only for a real change, and the preview hook runs
                // inside the same undo token scope.
                if (s_isEditable.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetIsEditableUndoToken))
                    {
                        s_isEditable.SetValue(this, value);
                        OnPreviewIsEditableChanged();
                    }
                }
            }
        }

        public int Start
        {
            get { return s_start.GetValue(this); }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // Unlike Length, an undo token is opened even when the new value equals the
                // current one.
                using (GetUndoToken(StreamsResources.UndoToken_SetPacketContentStart))
                {
                    s_start.SetValue(this, value);
                }
            }
        }

        public int EffectiveStart
        {
            get { return m_effectiveStart; }
            private set
            {
                // Change notifications fire only when the value actually differs; only
                // UpdateEffectiveStart assigns this.
                if (m_effectiveStart != value)
                {
                    m_effectiveStart = value;
                    OnEffectiveStartChanged(EventArgs.Empty);
                }
            }
        }

        public int EffectiveEnd
        {
            get { return m_effectiveEnd; }
            private set
            {
                if (m_effectiveEnd != value)
                {
                    m_effectiveEnd = value;
                    OnEffectiveEndChanged(EventArgs.Empty);
                }
            }
        }

        public int Length
        {
            get { return s_length.GetValue(this); }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // No range check is made here; zero or negative lengths are accepted and reported
                // later by OnValidate.
                if (s_length.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetLengthUndoToken))
                    {
                        s_length.SetValue(this, value);
                        OnPreviewLengthChanged();
                    }
                }
            }
        }

        public string Comment
        {
            get { return s_comment.GetValue(this); }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // Null is stored as an empty string, so setting null on an empty comment does
                // nothing.
                if (value == null)
                {
                    value = String.Empty;
                }

                if (value != Comment)
                {
                    s_comment.SetValue(this, value);
                }
            }
        }

        #endregion Public/Protected Properties
        #region Public/Protected Methods

        protected virtual void OnIsEditableChanged(EventArgs e)
        {
            if (IsEditableChanged != null)
            {
                IsEditableChanged(this, e);
            }
        }

        /// <summary>
        /// Subscribers are notified before the effective positions are recomputed.
        /// </summary>
        protected virtual void OnStartChanged(EventArgs e)
        {
            if (StartChanged != null)
            {
                StartChanged(this, e);
            }

            if (HasBeenInitialized)
            {
                // If we're getting re-initialized (ie, during undo or redo), we don't want to call UpdateEffectiveStart()
                // because our Parent hasn't yet be initialized, and so UpdateEffectiveStart() will return early, and not
                // be triggered automatically like it normally is when our Parent gets initialized.  Undo/Redo will initialize
                // the parent's children in order, but first-time-initialized elements are self-organizing.

                UpdateEffectiveStart();

                // don't do this during Undo or Redo!
                if (! Setup.IsPerformingUndoOrRedo)
                {
                    OnDimensionsChanged();
                }
            }
        }

        protected virtual void OnEffectiveStartChanged(EventArgs e)
        {
            if (EffectiveStartChanged != null)
            {
                EffectiveStartChanged(this, e);
            }

            OnPropertyChanged(s_effectiveStartPropertyChangedArgs);
        }

        protected virtual void OnEffectiveEndChanged(EventArgs e)
        {
            if (EffectiveEndChanged != null)
            {
                EffectiveEndChanged(this, e);
            }

            OnPropertyChanged(s_effectiveEndPropertyChangedArgs);
        }

        /// <summary>
        /// Follows the same steps as OnStartChanged, because EffectiveEnd depends on Length.
        /// </summary>
        protected virtual void OnLengthChanged(EventArgs e)
        {
            if (LengthChanged != null)
            {
                LengthChanged(this, e);
            }

            if (HasBeenInitialized)
            {
                // If we're getting re-initialized (ie, during undo or redo), we don't want to call UpdateEffectiveStart()
                // because our Parent hasn't yet be initialized, and so UpdateEffectiveStart() will return early, and not
                // be triggered automatically like it normally is when our Parent gets initialized.  Undo/Redo will initialize
                // the parent's children in order, but first-time-initialized elements are self-organizing.

                UpdateEffectiveStart();

                // don't do this during Undo or Redo!
                if (! Setup.IsPerformingUndoOrRedo)
                {
                    OnDimensionsChanged();
                }
            }
        }

        protected virtual void OnPreviewLengthChanged()
        {
        }

        protected virtual void OnCommentChanged(EventArgs e)
        {
            if (CommentChanged != null)
            {
                CommentChanged(this, e);
            }
        }

        protected virtual void OnPreviewIsEditableChanged()
        {
        }

        /// <summary>
        /// Does nothing until ObtainPacket has found a Packet. Example: if the packet resolves
        /// Start 2 to 10 and Length is 3, EffectiveStart is 10 and EffectiveEnd is 12.
        /// </summary>
        internal virtual void UpdateEffectiveStart()
        {
            if (m_packet != null)
            {
                EffectiveStart = m_packet.DetermineEffectiveStartPosition(Start);
                EffectiveEnd = EffectiveStart + Length - 1;
            }
        }

        /// <summary>
        /// The parent chain can change after initialization, so the cached packet, region and
        /// sequence are looked up again.
        /// </summary>
        protected override void OnUsageChanged(EventArgs e)
        {
            base.OnUsageChanged(e);

            if (HasBeenInitialized)
            {
                ObtainPacket();
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            ObtainPacket();
        }

        private void ObtainPacket()
        {
            // All three are cleared first so that references from a previous parent do not survive
            // when the new chain is shorter.
            m_packet = null;
            m_region = null;
            m_sequence = null;

            // Handles two layouts: content inside a MultiplexSequence of a
            // MultiplexedRegionContent of a Packet, or content placed directly in a Packet.
            m_sequence = Parent as MultiplexSequence;
            if (m_sequence != null)
            {
                m_region = m_sequence.Parent as MultiplexedRegionContent;
                if (m_region != null)
                {
                    m_packet = m_region.Parent as Packet;
                }
            }
            else
            {
                m_packet = Parent as Packet;
            }

            UpdateEffectiveStart();
        }

        protected override void OnValidate()
        {
            // Earlier Start and Length errors are removed so that problems already fixed no longer
            // show.
            ClearErrorsForProperty(s_start);
            ClearErrorsForProperty(s_length);

            base.OnValidate();

            // If the parent is neither layout, the bounds stay 0 to 0, so only an effective
            // position of 0 passes. Content in a sequence is checked against the region's bounds,
            // not the packet's.
            int start = 0;
            int end = 0;
            Packet parentPacket = Parent as Packet;
            if (parentPacket != null)
            {
                start = parentPacket.EffectiveStart;
                end = parentPacket.EffectiveEnd;
            }
            else
            {
                MultiplexSequence parentSequence = Parent as MultiplexSequence;
                if (parentSequence != null)
                {
                    MultiplexedRegionContent parentMux = parentSequence.Parent as MultiplexedRegionContent;
                    if (parentMux != null)
                    {
                        start = parentMux.EffectiveStart;
                        end = parentMux.EffectiveEnd;
                    }
                }
            }

            // Lengths of zero or less are errors. Otherwise the upper limit is the F64 size, in
            // bits or bytes depending on MeasuresAreInBits.
            if (Length <= 0)
            {
                AddErrorForProperty(s_length, new ValidationResult(this, StreamsResources.PacketContentsMustHaveLengthsGreaterThanZero, ValidationSeverity.Error));
            }
            else if (Length > (MeasuresAreInBits ? DataType.F64.SizeInBits() : DataType.F64.Size()))
            {
                // We want the MUX regions to possibly be larger than 64 bits
                if (!(this is MultiplexedRegionContent))
                {
                    AddErrorForProperty(s_length, new ValidationResult(this, StreamsResources.PacketContentsSizeTooLarge, ValidationSeverity.Error));
                }
            }

            // The end is checked only when the start lies inside, so at most one position error is
            // added.
            if (! ContainsLocation(start, end, EffectiveStart))
            {
                AddErrorForProperty(s_start, new ValidationResult(this, StreamsResources.StartLocationFormContentDoesNotExistInPacket, ValidationSeverity.Error));
            }
            else if (! ContainsLocation(start, end, EffectiveEnd))
            {
                AddErrorForProperty(s_length, new ValidationResult(this, StreamsResources.ContentDoesNotFitInsidePacket, ValidationSeverity.Error));
            }

            // Raised after the error lists are updated, whether or not Start or Length changed.
            OnPropertyChanged(s_startChangedEventArgs);
            OnPropertyChanged(s_lengthChangedEventArgs);
        }

        /// <summary>
        /// Inclusive range test that accepts bounds in either order. Example: start 10, end 3,
        /// location 5 checks 5 &gt;= 3 and 5 &lt;= 10, giving true.
        /// </summary>
        private static bool ContainsLocation(int start, int end, int location)
        {
            bool contained = false;
            if (start <= end)
            {
                contained = location >= start && ! (location > end);
            }
            else
            {
                contained = location >= end && ! (location > start);
            }
            return contained;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected abstract string GetName();

        #endregion Public/Protected Methods

        #region Internal-Only Events/Properties/Methods

        internal event EventHandler InternalNameChanged;
        /// <summary>
        /// Computed on each read through the abstract GetName.
        /// </summary>
        internal string InternalName
        {
            get { return GetName(); }
        }

        /// <summary>
        /// Forwards the new rate to the subclass through OnPreviewRateChanged; nothing is stored
        /// here.
        /// </summary>
        internal void SetRate(int newRate)
        {
            OnPreviewRateChanged(newRate);
        }

        /// <summary>
        /// Subclasses call this to raise InternalNameChanged.
        /// </summary>
        protected virtual void OnNameChanged(EventArgs e)
        {
            if (InternalNameChanged != null)
            {
                InternalNameChanged(this, e);
            }
        }

        protected abstract void OnPreviewRateChanged(int newRate);

        #endregion Internal-Only Events/Properties/Methods

        /// <summary>
        /// Acts only when the content sits in a region within a packet. If the region will not take
        /// the new Start/Length, the content moves to a region that fits, keeping the value of its
        /// sequence's first identifier, or -1 when the sequence has none.
        /// </summary>
        private void OnDimensionsChanged()
        {
            if (m_packet != null)
            {
                if (m_region != null)
                {
                    // Update the existing region
                    if (!m_region.UpdateBounds(Start, Length))
                    {
                        // Figure out the index of our current sequence (if any)
                        var index = (m_sequence.Identifiers.Any())
                                    ? m_sequence.Identifiers.First().Value
                                    : -1;
                        // Runs only from OnDimensionsChanged, which is skipped during undo/redo.
                        MoveToSequence(index);
                    }
                }
            }
        }

        /// <summary>
        /// The removal, the region and sequence lookup or creation, and the re-adding all share one
        /// undo token. m_packet must already be set, and Parent must be null or a
        /// PacketContentContainer, or the cast throws.
        /// </summary>
        public void MoveToSequence(int muxIndex)
        {
            using (GetUndoToken(StreamsResources.UndoToken_MovePacketContentToSequence))
            {
                PacketContentContainer container = (PacketContentContainer)Parent;
                // Remove ourself from our current containing sequence (if there is one)
                if (container != null)
                {
                    container.Contents.Remove(this);
                }
                // Cleared before the region lookup, so a failure there leaves no stale sequence
                // behind.
                m_sequence = null;

                // Find an existing MUX region that spans our length or create a new one
                m_region = m_packet.FindOrCreateRegion(Start, Length);
                // Find the selected sequence or create a new one
                m_sequence = m_region.FindOrCreateSequence(muxIndex);
                // Add us to the newly selected sequence
                m_sequence.Contents.Add(this);
            }
        }
    }
}
