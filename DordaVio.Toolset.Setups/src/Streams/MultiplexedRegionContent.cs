namespace DordaVio.Toolset.Setups.Streams
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using DordaVio.Toolset.Setups.Validators;

    /// <summary>
    /// Defines a region of data within a multiplex packet.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class MultiplexedRegionContent : PacketContent
    {
        /// <summary>
        /// Written first by Serialize. Deserialize rejects any higher number, so raise this when
        /// the written layout changes.
        /// </summary>
        private const int s_currentVersion = 1;

        private EventHandler nameChanged;

        private static readonly SmartProperty<string, MultiplexedRegionContent> s_name;

        private static readonly SmartProperty<MultiplexSequenceCollection, MultiplexedRegionContent> s_sequences;

        /// <summary>
        /// Requires the system to support multiplexed decode or encode. The constructor picks which
        /// one from the direction.
        /// </summary>
        private static readonly SmartProperty<CoreFunctionalityRequirement, MultiplexedRegionContent> s_multiplexedFunctionalityRequirement;

        /// <summary>
        /// Initializes static members of the 
        /// <see cref="MultiplexedRegionContent"/> class.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static MultiplexedRegionContent()
        {
            ParameterExpression parameter = Expression.Parameter(typeof(MultiplexedRegionContent), "content");

            s_name = CreateProperty(
                Expression.Lambda<Func<MultiplexedRegionContent, string>>(
                    Expression.Property(parameter, typeof(MultiplexedRegionContent).GetMethod("get_Name", new Type[0])),
                    parameter),
                new PersistedStringData<MultiplexedRegionContent>((content, name) => content.OnNameChanged(EventArgs.Empty)));
            ParameterExpression regionParameter = Expression.Parameter(typeof(MultiplexedRegionContent), "region");
            // The sequence list is validated so that the region has at least one sequence and
            // identifier values are unique across the whole region.
            s_sequences = CreateProperty(
                Expression.Lambda<Func<MultiplexedRegionContent, MultiplexSequenceCollection>>(
                    Expression.Property(regionParameter, typeof(MultiplexedRegionContent).GetMethod("get_Sequences", new Type[0])),
                    regionParameter),
                new PersistedCollectionData<MultiplexedRegionContent, MultiplexSequenceCollection, MultiplexSequence>(new MultiplexedRegionContentValidation()));
            s_multiplexedFunctionalityRequirement = CreateHiddenProperty(new SmartPropertyData<MultiplexedRegionContent, CoreFunctionalityRequirement>());
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="MultiplexedRegionContent"/> class.
        /// </summary>
        /// <param name="direction">
        /// Direction of this region.
        /// </param>
        /// <param name="measuresAreInBits">
        /// Boolean value indicating if measures
        /// represent bits (true) or symbols (false).
        /// </param>
        /// <param name="rate">
        /// The initial rate to use when creating the sequences collection.
        /// </param>
        /// <param name="numberOfStates">
        /// The number of possible states returned by the external switch.
        /// </param>
        internal MultiplexedRegionContent(IOStreamDirection direction, bool measuresAreInBits, int rate, int numberOfStates)
            : base(measuresAreInBits)
        {
            // The collection calls OnSequencesChanged on every change. The rate and number of
            // states seed its sequences.
            s_sequences.SetValue(this, new MultiplexSequenceCollection(direction, measuresAreInBits, rate, numberOfStates, this.OnSequencesChanged));
            // Only Decode and Encode are accepted. Any other direction fails construction.
            switch (direction)
            {
                case IOStreamDirection.Decode:
                    s_multiplexedFunctionalityRequirement.SetValue(
                        this,
                        new CoreFunctionalityRequirement()
                        { 
                            Key = new CoreFunctionalityKey(
                                    CoreFunctionality.MultiplexedCanStreamDecode)
                        });
                    break;
                case IOStreamDirection.Encode:
                    s_multiplexedFunctionalityRequirement.SetValue(
                        this,
                        new CoreFunctionalityRequirement()
                        {
                            Key = new CoreFunctionalityKey(
                                    CoreFunctionality.MultiplexedCanStreamEncode)
                        });
                    break;
                default:
                    throw new UnexpectedEnumValueException("direction", (int)direction, typeof(IOStreamDirection));
            }
        }

        /// <summary>
        /// Populates all properties from the given reader.
        /// </summary>
        /// <param name="reader">Reader to use.</param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            // Read order must mirror Serialize. The functionality requirement is not persisted;
            // the constructor rebuilds it from the direction.
            base.Deserialize(reader);
            s_name.Read(this, reader);
            s_sequences.Read(this, reader);
        }

        /// <summary>
        /// Writes all properties for this data to the 
        /// given writer.
        /// </summary>
        /// <param name="writer">Writer to use.</param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_name.Write(this, writer);
            s_sequences.Write(this, writer);
        }

        /// <summary>
        /// Gets or sets the name of this region.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Naming",
            "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public string Name
        {
            get { return s_name.GetValue(this); }
            set
            {
                // Renaming is governed by IsEditable rather than by the parent lock used by the
                // push-button contents.
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                s_name.SetValue(this, value);
            }
        }

        #region Events

        /// <summary>
        /// Occurs when the <see cref="Name"/> property has changed.
        /// </summary>
        public event EventHandler NameChanged
        {
            add
            {
                EventHandler original = nameChanged;
                EventHandler comparand = null;
                do
                {
                    comparand = original;
                    EventHandler updated = (EventHandler)Delegate.Combine(comparand, value);
                    original = Interlocked.CompareExchange(ref nameChanged, updated, comparand);
                }
                while (original != comparand);
            }

            remove
            {
                EventHandler original = nameChanged;
                EventHandler comparand = null;
                do
                {
                    comparand = original;
                    EventHandler updated = (EventHandler)Delegate.Remove(comparand, value);
                    original = Interlocked.CompareExchange(ref nameChanged, updated, comparand);
                }
                while (original != comparand);
            }
        }

        /// <summary>
        /// Raises the <see cref="NameChanged"/> event.
        /// </summary>
        /// <param name="e">Data associated with the event.</param>
        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);

            if (nameChanged != null)
            {
                nameChanged(this, e);
            }
        }
        #endregion

        /// <summary>
        /// Gets the collection of sequences defined in this region.
        /// </summary>
        public MultiplexSequenceCollection Sequences
        {
            get { return s_sequences.GetValue(this); }
        }

        /// <summary>
        /// Responds to changes to the <see cref="Sequences"/> collection.
        /// </summary>
        /// <param name="e">The event data.</param>
        private void OnSequencesChanged(NotifyCollectionChangedEventArgs e)
        {
            // True only after initialization and outside undo or redo. In those cases handlers are
            // still rewired, but editability, bounds and self-removal are left alone.
            bool adding = HasBeenInitialized && !Setup.IsPerformingUndoOrRedo;
            // Removed sequences are unsubscribed so their content changes no longer move this
            // region's bounds.
            if (e.OldItems != null)
            {
                foreach (MultiplexSequence sequence in e.OldItems)
                {
                    sequence.Contents.CollectionChanged -= sequence_Contents_CollectionChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (MultiplexSequence sequence in e.NewItems)
                {
                    sequence.Contents.CollectionChanged += sequence_Contents_CollectionChanged;
                    if (adding)
                    {
                        // New sequences take on this region's editability.
                        sequence.IsEditable = IsEditable;
                    }
                }
            }

            if (adding)
            {
                // When the last sequence is removed, the region removes itself from its parent.
                // Parent must be a PacketContentContainer here, or the cast throws.
                if (Sequences.Any())
                {
                    UpdateBounds();
                }
                else
                {
                    PacketContentContainer parent = (PacketContentContainer)Parent;
                    parent.Contents.Remove(this);
                }
            }
        }

        /// <summary>
        /// Responds to changes on the <see cref="PacketContent.Contents"/> property
        /// of any of the <see cref="Sequences"/>.
        /// </summary>
        /// <param name="sender">Caller of the event.</param>
        /// <param name="e">Data associated with the event.</param>
        private void sequence_Contents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any content change in any sequence makes the packet recompute this region's bounds.
            UpdateBounds();
        }

        /// <summary>
        /// Gets a collection of the values of every identifier
        /// defined in this region.
        /// </summary>
        private ICollection<int> IdentifierValues
        {
            get
            {
                // Returns a new list on each call, with duplicates kept. For example, values 1 and
                // 2 in one sequence and 2 in another give 1, 2, 2.
                return Sequences.SelectMany(sequence => sequence.Identifiers)
                                .Select(id => id.Value)
                                .ToList();
            }
        }

        /// <summary>
        /// Called when the <see cref="PacketContent.PreviewRate"/> has changed.
        /// </summary>
        /// <param name="newRate">The new rate.</param>
        protected override void OnPreviewRateChanged(int newRate)
        {
            Sequences.UpdateRate(newRate);
        }

        /// <summary>
        /// Forwards a new switch state count to every sequence.
        /// </summary>
        internal void UpdateNumberOfStates(int numberOfStates)
        {
            Sequences.UpdateNumberOfStates(numberOfStates);
        }

        /// <summary>
        /// Reevaluates errors for each of the sequences in this region.
        /// </summary>
        internal void RevalidateSequences()
        {
            // Re-runs the minimum-count and unique-identifier rules on the sequence list.
            s_sequences.Revalidate(this);
        }

        /// <summary>
        /// Gets the name to be displayed to the user.
        /// </summary>
        /// <returns>The name to be displayed in the UI.</returns>
        protected override string GetName()
        {
            return this.Name;
        }
        
        /// <summary>
        /// Updates the <see cref="PacketContent.ContentStart"/> and 
        /// <see cref="PacketContent.ContentLength"/> properties of this region.
        /// </summary>
        /// <param name="contentStart">The value of the new 
        /// <see cref="PacketContent.ContentStart"/> property.</param>
        /// <param name="contentLength">The value of the new
        /// <see cref="PacketContent.ContentLength"/> property.</param>
        /// <returns><c>true</c> if the bounds were updated, otherwise <c>false</c>.</returns>
        internal bool UpdateBounds(int contentStart, int contentLength)
        {
            // Parent must be a Packet. Returns false when the packet does not accept the bounds.
            Packet parent = (Packet)Parent;
            return parent.UpdateRegionBounds(this, contentStart, contentLength);
        }

        /// <summary>
        /// Updates the <see cref="PacketContent.ContentStart"/> and 
        /// <see cref="PacketContent.ContentLength"/> properties of this region.
        /// </summary>
        private void UpdateBounds()
        {
            Packet parent = (Packet)Parent;
            parent.UpdateRegionBounds(this);
        }

        /// <summary>
        /// Finds an existing multiplex sequence with the given
        /// multiplex index or creates a new one if none are found.
        /// </summary>
        /// <param name="muxIndex">The multiplex index to find.</param>
        /// <returns>The sequence.</returns>
        internal MultiplexSequence FindOrCreateSequence(int muxIndex)
        {
            // SingleOrDefault throws if two sequences share muxIndex, which can only happen while
            // the uniqueness rule is broken. If no sequence matches, a new one is added whose only
            // identifier is muxIndex. For example, with sequences for 0 and 1, asking for 2 adds a
            // third sequence identified by 2.
            MultiplexSequence result = Sequences.SingleOrDefault(s => s.Identifiers.Any(i => i.Value == muxIndex));
            if (result == null)
            {
                result = Sequences.Add();
                SequenceIdentifier newId = result.Identifiers.Add();
                newId.Value = muxIndex;
            }            
            return result;
        }

        /// <summary>
        /// Validation rules for the <see cref="Sequences"/> collection.
        /// </summary>
        private sealed class MultiplexedRegionContentValidation : ListValidation<MultiplexSequence, MultiplexedRegionContent>
        {
            /// <summary>
            /// Initializes a new instance of the
            /// <see cref="MultiplexedRegionContentValidation"/> class.
            /// </summary>
            public MultiplexedRegionContentValidation()
            {
                // A region must keep at least one sequence. This matches the region removing
                // itself when emptied.
                AddValidator(
                    new MinimumItemCountValidator<MultiplexSequence, MultiplexedRegionContent>(
                        1,
                        StreamsResources.MultiplexedRegionMustContainAtLeastOneMultiplexSequence));
                // Identifier values must be unique across all sequences in the region, not just
                // within one, which FindOrCreateSequence relies on.
                AddValidator(
                    new AllUniqueSequenceValidator<MultiplexSequence, SequenceIdentifier, int, MultiplexedRegionContent>(
                        sequence => sequence.Identifiers,
                        identifier => identifier.Value,
                        StreamsResources.SequenceIdentifiersMustBeUniqueWithinAMultiplexedRegion));
            }
        }
    }
}
