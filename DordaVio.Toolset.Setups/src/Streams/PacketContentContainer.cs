using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Provides the base class of all elements that contain packet content collections.
    /// </summary>
    /// <remarks>Examples would be packet types, packet streams, and sequences.</remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class PacketContentContainer : SetupElement, IPacketContentContainer
    {
        #region Constructors

        /// <summary>
        /// Initializes a new PacketContentContainer instance.
        /// </summary>
        /// <param name="direction">The direction of the underlying packet.</param>
        /// <param name="measuresAreInBits">Whether or not the contents measure in bits.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "The rule ignores the referenced delegate.")]
        protected PacketContentContainer(IOStreamDirection direction, bool measuresAreInBits)
        {
            MeasuresAreInBits = measuresAreInBits;
            Direction = direction;

            s_isEditable.SetValue(this, true);

            // Every change to the collection calls OnPacketContentsChanged, which spreads
            // IsEditable to each item, updates effective starts and recounts states.
            s_contents.SetValue(this,
                new PacketContentCollection(
                    Direction, MeasuresAreInBits,
                    e => OnPacketContentsChanged()));
        }
        #endregion

        #region Persistence 

        #region Constants

        /// <summary>
        /// The expected version of the persisted format.
        /// </summary>
        private const int s_currentVersion = 1;

        #endregion

        #region Methods

        /// <summary>
        /// Deserializes the current instance from the specified reader.
        /// </summary>
        /// <param name="reader">The reader from which to deserialize the element.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();

            // Data written at this version or any older one is accepted; only a newer version is
            // refused, before anything else is read from the stream.
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            // The read order must mirror Serialize: the version, then the base element, then the
            // contents. Changing either method alone shifts every later field.
            DeserializeBase(reader);
            DeserializeContents(reader);
            // Loading fills the collection directly, so the state count is recomputed here instead
            // of relying on change notifications.
            Contents.UpdateNumberOfStates();
        }

        protected void DeserializeBase(BinaryReader reader)
        {
            base.Deserialize(reader);
        }

        protected void DeserializeContents(BinaryReader reader)
        {
            s_contents.Read(this, reader);
        }

        /// <summary>
        /// Serializes the current instance to the specified writer.
        /// </summary>
        /// <param name="writer">The writer to which to serialize the element.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version goes first so Deserialize can check it before reading anything else.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_contents.Write(this, writer);
        }
        #endregion
        #endregion

        #region Properties

        /// <summary>
        /// Gets the whether or not the element measures bits or bytes.
        /// </summary>
        protected bool MeasuresAreInBits { get; private set; }

        /// <summary>
        /// Gets the direction of the stream.
        /// </summary>
        protected IOStreamDirection Direction { get; private set; }

        #endregion

        #region Editable

        /// <summary>
        /// Gets or sets whether or not the element is currently editable.
        /// </summary>
        /// <exception cref="NotEditableException">Thrown if <see cref="ISetupElement.LockedByParent"/> is <see langword="true"/>.</exception>
        public virtual bool IsEditable
        {
            // A lock from the parent overrides the stored flag, so this can read false while the
            // stored value is still true.
            get { return !LockedByParent && s_isEditable.GetValue(this); }
            internal set
            {
                // Setting the value throws whenever the parent holds the lock, even when the new
                // value equals the current one.
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                if (s_isEditable.GetValue(this) != value)
                {
                    // The stored flag and every item's flag change under one undo token, so a
                    // single undo restores them all together.
                    using (UndoRedoToken token = GetUndoToken(StreamsResources.SetIsEditableUndoToken))
                    {
                        s_isEditable.SetValue(this, value);

                        foreach (var content in Contents)
                        {
                            content.IsEditable = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An event raised when the value of <see cref="IsEditable"/> changes.
        /// </summary>
        public event EventHandler IsEditableChanged;

        /// <summary>
        /// Raises the IsEditableChanged event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> instance.</param>
        protected virtual void OnIsEditableChanged(EventArgs e)
        {
            if (IsEditableChanged != null)
            {
                IsEditableChanged(this, e);
            }
        }
        #endregion

        #region Packet Contents

        /// <summary>
        /// Gets the <see cref="PacketContent"/> instances stored by the group.
        /// </summary>
        public PacketContentCollection Contents
        {
            get { return s_contents.GetValue(this); }
        }

        /// <summary>
        /// Method which handles the PacketContentsChanged event.
        /// </summary>
        internal void OnSequenceContentsChanged()
        {
            OnPacketContentsChanged();
        }

        /// <summary>
        /// Handles the <see cref="Contents"/> collection changed event.
        /// </summary>
        protected virtual void OnPacketContentsChanged()
        {
            // Before initialization only the state count is refreshed; editability and effective
            // starts are handled later, in OnInitialized.
            if (HasBeenInitialized)
            {
                bool isPerformingUndoOrRedo = Setup.IsPerformingUndoOrRedo;

                foreach (var content in Contents)
                {
                    // During undo or redo each item's IsEditable is left as is, so the value
                    // restored by undo is not overwritten by the container's value.
                    if (!isPerformingUndoOrRedo)
                    {
                        content.IsEditable = IsEditable;
                    }

                    // This runs for every item, because a change to one item can move the
                    // effective start of the others.
                    content.UpdateEffectiveStart();
                }
            }

            Contents.UpdateNumberOfStates();
        }

        #endregion

        #region SetupElement Overrides

        /// <summary>
        /// Method called when initialization has been completed.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Effective starts are computed once here, since changes made before initialization
            // skip this in OnPacketContentsChanged.
            UpdateEffectiveStartPositions();
        }

        /// <summary>
        /// Method called when the source has validated.
        /// </summary>
        protected override void OnValidate()
        {
            // Old errors for the contents are cleared before the new results are added, so fixed
            // problems do not stay reported.
            ClearErrorsForProperty(s_contents);

            base.OnValidate();

            var validationResults = ValidateContents();
            AddErrorsForProperty(s_contents, validationResults);
        }

        protected abstract IEnumerable<ValidationResult> ValidateContents();

        #endregion

        protected void UpdateEffectiveStartPositions()
        {
            foreach (var content in Contents)
            {
                content.UpdateEffectiveStart();
            }
        }

        /// <summary>
        /// Returns every item whose half-open range [Start, Start + Length) overlaps [start, start
        /// + length), sorted by Start. For example, start 4 and length 2 match an item at 5 of
        /// length 3 but not one at 6. The query runs again each time the result is enumerated.
        /// </summary>
        public IEnumerable<PacketContent> HitTest(int start, int length)
        {
            // This uses Start and Length, while the overlap validator uses EffectiveStart and
            // EffectiveEnd.
            var results = from c in Contents.OrderBy(c => c.Start)
                          where c.Start < start + length && c.Start + c.Length > start
                          select c;

            return results;
        }

        #region Property Definitions

        /// <summary>
        /// Defines whether or not the packet is editable.
        /// </summary>
        private static readonly SmartProperty<bool, PacketContentContainer> s_isEditable =
            CreateProperty(
                (PacketContentContainer packet) => packet.IsEditable,
                new SmartPropertyData<PacketContentContainer, bool>(
                    (packet, isEditable) => packet.OnIsEditableChanged(EventArgs.Empty)));

        /// <summary>
        /// Defines the packet content collection for the packet.
        /// </summary>
        private static readonly SmartProperty<PacketContentCollection, PacketContentContainer> s_contents =
            CreateProperty(
                (PacketContentContainer packet) =>
                    packet.Contents,
                new PersistedCollectionData<PacketContentContainer, PacketContentCollection, PacketContent>(
                    new PacketContentValidation()));
        #endregion

        #region Validators

        #region PacketContentValidation

        /// <summary>
        /// Listens for collection changes and validates the current instance.
        /// </summary>
        private sealed class PacketContentValidation : ListValidation<PacketContent, PacketContentContainer>
        {
            /// <summary>
            /// Initializes a new PacketContentValidation instance.
            /// </summary>
            public PacketContentValidation()
            {
                AddValidator(
                    new AllUniqueValidator<PacketContent, string, PacketContentContainer>(
                        content => content.InternalName,
                        StreamsResources.PacketContentsMustBeUniquelyNamed));

                AddValidator(
                    new MinimumItemCountValidator<PacketContent, PacketContentContainer>(
                        1,
                        StreamsResources.PacketMustContainAtLeastOnItem));

                AddValidator(
                    new NonOverlappingRangeValidator<PacketContent, int, PacketContentContainer>(
                        content => content.EffectiveStart,
                        content => content.EffectiveEnd,
                        StreamsResources.PacketContentsOverlap,
                        StreamsResources.PackContentsLengthNegative));

                AddValidator(
                    new MultiplexedPacketContentValidator());

                // The dictionary check means adding the same item twice subscribes only once, so
                // it is revalidated once per change.
                AddChangeHandler = (content, packet) =>
                {
                    if (!ChangeHandlers.ContainsKey(content))
                    {
                        EventHandler nameChanged;
                        // One delegate is shared by all three events so that RemoveChangeHandler
                        // can detach it with the single stored reference.
                        nameChanged = 
                            (sender, e) => Revalidate(packet);

                        content.InternalNameChanged += nameChanged;
                        content.EffectiveStartChanged += nameChanged;
                        content.LengthChanged += nameChanged;

                        ChangeHandlers.Add(content, nameChanged);
                    }
                };

                RemoveChangeHandler = (content, packet) =>
                {
                    EventHandler handler;

                    // Removing an item that was never tracked does nothing.
                    if (ChangeHandlers.TryGetValue(content, out handler))
                    {
                        content.InternalNameChanged -= handler;
                        content.EffectiveStartChanged -= handler;
                        content.LengthChanged -= handler;

                        ChangeHandlers.Remove(content);
                    }
                };
            }
        }
        #endregion

        #region MultiplexedPacketContentValidation

        private sealed class MultiplexedPacketContentValidator
            : ListValidator<PacketContent, PacketContentContainer>
        {
            /// <summary>
            /// Performs validation of the packet's contents.
            /// </summary>
            /// <param name="parent">The packet containing the contents.</param>
            /// <param name="items">The contents.</param>
            /// <returns>A collection of validation results.</returns>
            [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
            public override IEnumerable<ValidationResult> Validate(
                PacketContentContainer parent,
                ICollection<PacketContent> items)
            {
                Collection<ValidationResult> results =
                    new Collection<ValidationResult>();

                // Valid combinations are either no multiplex identifier and no multiplexed region,
                // or exactly one identifier with at least one region. For example, two identifiers
                // and no region produce two results.
                int muxIdCount = items.Count(content => content is MultiplexIdentifierContent);
                int muxRegionCount = items.Count(content => content is MultiplexedRegionContent);

                // With no identifier, any region at all is an error; without either kind, the
                // result is empty.
                if (muxIdCount > 0)
                {
                    if (muxIdCount > 1)
                    {
                        results.Add(
                            new ValidationResult(
                                parent,
                                StreamsResources.PacketContainsTooManyMultiplexIdentifiers));
                    }

                    if (muxRegionCount == 0)
                    {
                        results.Add(
                            new ValidationResult(
                                parent,
                                StreamsResources.PacketMustContainAtLeastOneMultiplexedRegion));
                    }
                }
                else if (muxRegionCount > 0)
                {
                    results.Add(
                        new ValidationResult(
                            parent,
                            StreamsResources.PacketMustContainAMultiplexIdentifier));
                }

                return results;
            }
        }
        #endregion
        #endregion
    }
}
