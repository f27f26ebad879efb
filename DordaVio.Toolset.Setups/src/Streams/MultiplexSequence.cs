/*
 * Models one sequence of contents inside a multiplexed region, with its identifier collection and
 * its own editable flag. The contents' rate is the region rate scaled by identifiers over states,
 * then lowered to a device system rate. Nothing is applied until the sequence has been
 * initialized, and UpdateRate and UpdateNumberOfStates are how the owning collection pushes
 * changes down. Changes to the contents go up to the parent region, which removes a sequence left
 * empty, or to the region's parent container. Validation checks that identifiers are evenly spaced
 * across the states and that contents stay within the region's bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace DordaVio.Toolset.Setups.Streams {
    /// <summary>
    /// Represents a packet content container that is within a multiplexed region.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class MultiplexSequence : PacketContentContainer, IMultiplexSequence {
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            // The read order (version, base data, identifiers) must match the write order in
            // Serialize; the rate and the state count are not persisted here.
            var version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);
            s_identifiers.Read(this, reader);
        }
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_identifiers.Write(this, writer);
        }

        #region IsEditable
        /// <summary>
        /// Gets a value indicating whether or not this setup element can currently change.
        /// </summary>
        /// <returns>true if the setup element is editable, false if it is locked.</returns>
        public override bool IsEditable {
            get {
                // Editable only when the parent does not lock it and the own flag is true.
                return !base.LockedByParent && s_isEditable.GetValue(this);
            }
            internal set {
                if (this.LockedByParent) {
                    throw new NotEditableException();
                }
                // Skips the work when unchanged; otherwise the flag and its cascade to every
                // identifier and child content are made within one undo token.
                if (s_isEditable.GetValue(this) != value) {
                    using (var token = base.GetUndoToken(StreamsResources.SetIsEditableUndoToken)) {
                        s_isEditable.SetValue(this, value);
                        foreach (var identifier in Identifiers) {
                            identifier.IsEditable = value;
                        }
                        foreach (var child in this.Contents) {
                            child.IsEditable = value;
                        }

                    }
                }
            }
        }
        #endregion

        #region Rate
        /// <summary>
        /// Called by MultiplexSequenceCollection.UpdateRate when the region rate changes.
        /// </summary>
        internal void UpdateRate(int newRate) {
            m_rate = newRate;
            UpdateRateOnContents();
        }

        void UpdateRateOnContents() {
            if (HasBeenInitialized) {
                int rate = 0;
                if (m_numberOfStates != 0) {
                    // Integer arithmetic: a rate of 1000 with 3 identifiers and 8 states gives
                    // 3000 / 8 = 375. SystemRates is walked from last to first, and the first
                    // value not above this is taken.
                    double sequenceRate = m_rate * Identifiers.Count / m_numberOfStates;
                    foreach (var systemRate in Enumerable.Reverse<int>(Setup.DeviceParameters.SystemRates)) {
                        if (systemRate <= sequenceRate) {
                            rate = systemRate;
                            break;
                        }
                    }
                }
                // The rate stays 0 when the state count is 0 or no system rate qualifies.
                Contents.SetRate(rate);
            }
        }
        #endregion

        #region Identifier
        /// <summary>
        /// Gets a collection that represents the sequence identifiers which identify this sequence.
        /// </summary>
        /// <value>The identifiers.</value>
        public SequenceIdentifierCollection Identifiers {
            get { return s_identifiers.GetValue(this); }
        }

        /// <summary>
        /// Identifiers added to the collection take on the sequence's current editability, and the
        /// rate is recomputed because the identifier count feeds it.
        /// </summary>
        void OnIdentifiersChanged(NotifyCollectionChangedEventArgs args) {
            foreach (var identifier in Identifiers) {
                identifier.IsEditable = IsEditable;
            }
            UpdateRateOnContents();
        }

        /// <summary>
        /// Stores the count, passes it to the identifiers, then recomputes the rate from it.
        /// </summary>
        internal void UpdateNumberOfStates(int numberOfStates) {
            m_numberOfStates = numberOfStates;
            Identifiers.UpdateNumberOfStates(numberOfStates);
            UpdateRateOnContents();
        }
        #endregion

        #region Packet Contents
        protected override void OnPacketContentsChanged() {
            base.OnPacketContentsChanged();
            // A direct cast, so a parent of any other type throws; a null parent skips the whole
            // block.
            var multiplexedRegion = (MultiplexedRegionContent)Parent;
            if (multiplexedRegion != null) {
                // An empty sequence removes itself from its region, but not before initialization
                // or while an undo or redo is running.
                if (!Contents.Any()) {
                    if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo) {
                        multiplexedRegion.Sequences.Remove(this);
                    }

                }
                else {
                    // The region's parent is cast to PacketContentContainer and told that sequence
                    // contents changed.
                    var container = (PacketContentContainer)multiplexedRegion.Parent;
                    container.OnSequenceContentsChanged();
                }
            }
        }
        #endregion

        #region Revalidation
        void RevalidateIdentifierUniqueness() {
            var multiplexedRegion = this.Parent as MultiplexedRegionContent;
            if (multiplexedRegion != null) {
                // Identifier uniqueness is a region-wide check, so the region revalidates all its
                // sequences.
                multiplexedRegion.RevalidateSequences();
            }
        }
        #endregion

        #region Initialization
        protected override void OnInitialized() {
            base.OnInitialized();
            // Runs after base initialization so that UpdateRateOnContents, which does nothing
            // beforehand, can apply the rate.
            UpdateEffectiveStartPositions();
            UpdateRateOnContents();
        }
        #endregion

        #region Validation
        protected override void OnValidate() {
            ClearErrorsForProperty(s_identifiers);
            base.OnValidate();
            if (m_rate > 0 && m_numberOfStates > 0 && Identifiers.Count > 0) {
                int count = Identifiers.Count;
                // Worked example: 8 states and 2 identifiers give spacing 4; a first identifier of
                // 1 gives remainder 1, so {1, 5} passes and {1, 6} fails.
                int modulo = m_numberOfStates / count;
                int remainder = modulo == 0 ? 0 : Identifiers.First().Value % modulo;
                // Also fails when the state count is not a multiple of the identifier count. An
                // empty identifier list is not checked, and a spacing of 0 always fails on the
                // state count test first.
                if ((m_numberOfStates % count) > 0 || Identifiers.Any(identifier => identifier.Value % modulo != remainder)) {
                    AddErrorForProperty(
                        s_identifiers,
                        new ValidationResult(
                            this,
                            string.Format(
                                CultureInfo.CurrentCulture,
                                StreamsResources.SequenceIdentifiersMustBeEvenlyDistributed,
                                m_numberOfStates - 1
                            ),
                            ValidationSeverity.Error
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Builds the results collection only on the first out-of-bounds content and returns an
        /// empty sequence when there is none or no parent region.
        /// </summary>
        protected override IEnumerable<ValidationResult> ValidateContents() {
            Collection<ValidationResult> results = null;
            var multiplexRegion = this.Parent as MultiplexedRegionContent;
            if (multiplexRegion != null) {
                // Start positions are refreshed first so the bounds test uses current values.
                UpdateEffectiveStartPositions();
                foreach (var content in this.Contents) {
                    // Ends are exclusive: a region at 10 with length 6 covers 10 to 15, so a
                    // content at 14 with length 3 (ending at 17) is reported.
                    if (content.EffectiveStart < multiplexRegion.EffectiveStart || content.EffectiveStart + content.Length > multiplexRegion.EffectiveStart + multiplexRegion.Length) {
                        if (results == null) {
                            results = new Collection<ValidationResult>();
                        }
                        results.Add(
                            new ValidationResult(
                                this,
                                StreamsResources.MultiplexSequenceContentsAreOutsideTheirBounds,
                                ValidationSeverity.Error
                            )
                        );
                    }
                }
            }
            return results ?? Enumerable.Empty<ValidationResult>();
        }
        #endregion

        /// <summary>
        /// The delegate given to SmartPropertyData routes to OnIsEditableChanged.
        /// </summary>
        static readonly SmartProperty<bool, MultiplexSequence> s_isEditable
            = CreateProperty(
                (MultiplexSequence sequence) => sequence.IsEditable,
                new SmartPropertyData<MultiplexSequence, bool>(
                    (sequence, isEditabled) => sequence.OnIsEditableChanged(EventArgs.Empty)
                )
            );

        /// <summary>
        /// Keeps one ValueChanged handler per identifier, stored in ChangeHandlers so it can be
        /// unsubscribed later. The handler revalidates this sequence and the region-wide
        /// uniqueness.
        /// </summary>
        sealed class MultiplexSequenceIdentifierValidation : ListValidation<SequenceIdentifier, MultiplexSequence> {
            public MultiplexSequenceIdentifierValidation() {
                base.AddChangeHandler = (identifier, sequence) => {
                    // The ContainsKey guard stops a second subscription for the same identifier.
                    if (!base.ChangeHandlers.ContainsKey(identifier)) {
                        EventHandler handler = (sender, args) => {
                            base.Revalidate(sequence);
                            sequence.RevalidateIdentifierUniqueness();
                        };
                        identifier.ValueChanged += handler;
                        base.ChangeHandlers.Add(identifier, handler);
                    }
                };
                base.RemoveChangeHandler = (identifier, sequence) => {
                    EventHandler handler;
                    // Only a handler that was stored is removed; unknown identifiers are ignored.
                    if (base.ChangeHandlers.TryGetValue(identifier, out handler)) {
                        identifier.ValueChanged -= handler;
                        base.ChangeHandlers.Remove(identifier);
                    }
                };
            }
        }

        /// <summary>
        /// The identifier collection is persisted and watched by
        /// MultiplexSequenceIdentifierValidation.
        /// </summary>
        readonly static SmartProperty<SequenceIdentifierCollection, MultiplexSequence> s_identifiers
            = CreateProperty(
                (MultiplexSequence sequence) => sequence.Identifiers,
                new PersistedCollectionData<MultiplexSequence, SequenceIdentifierCollection, SequenceIdentifier>(
                    new MultiplexSequenceIdentifierValidation()
                )
            );

        const int s_currentVersion = 1;
        /// <summary>
        /// These are set by the constructor and by UpdateRate and UpdateNumberOfStates, not by
        /// Deserialize.
        /// </summary>
        int m_rate;
        int m_numberOfStates;

        internal MultiplexSequence(IOStreamDirection direction, bool measuresAreInBits, int rate, int numberOfStates)
            : base(direction, measuresAreInBits) {
            m_rate = rate;
            m_numberOfStates = numberOfStates;
            // The identifier collection is built with the state count and reports its changes to
            // OnIdentifiersChanged; a new sequence starts editable.
            s_identifiers.SetValue(this, new SequenceIdentifierCollection(numberOfStates, OnIdentifiersChanged));
            s_isEditable.SetValue(this, true);
        }
    }
}
