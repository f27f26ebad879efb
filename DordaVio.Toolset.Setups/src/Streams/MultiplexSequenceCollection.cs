/*
 * Holds the sequences of one multiplexed region. It keeps the direction, unit, rate and state
 * count so that each sequence it creates, through Add or CreateItem, gets the same settings.
 * UpdateRate and UpdateNumberOfStates store the new value for later sequences and push it to every
 * existing one.
 */
using System;
using System.Collections.Specialized;

namespace DordaVio.Toolset.Setups.Streams {
    /// <summary>
    /// Represents a collection of <see cref="MultiplexSequence"/> objects and provides 
    /// methods for working with those objects.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class MultiplexSequenceCollection
        : SetupElementCollection<MultiplexSequence, MultiplexedRegionContent> {

        IOStreamDirection m_direction;
        bool m_measuresAreInBits;
        int m_rate;
        int m_numberOfStates;

        internal MultiplexSequenceCollection(
            IOStreamDirection direction, bool measuresInBits, int rate, int numberOfStates, Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
            : base(false, onCollectionChanged) {
            m_direction = direction;
            m_measuresAreInBits = measuresInBits;
            m_rate = rate;
            m_numberOfStates = numberOfStates;
        }

        public MultiplexSequence Add() {
            // Throws when the collection is read-only or the owning region is not editable.
            if (this.IsReadOnly || !this.Parent.IsEditable) {
                throw new NotEditableException();
            }
            var identifier = default(MultiplexSequence);
            identifier = new MultiplexSequence(m_direction, m_measuresAreInBits, m_rate, m_numberOfStates);
            AddItem(identifier);
            // Editability is set after AddItem has placed the sequence in the collection.
            identifier.IsEditable = true;
            return identifier;
        }

        /// <summary>
        /// Builds a sequence from the stored settings, without the checks or the editability step
        /// of Add.
        /// </summary>
        protected override MultiplexSequence CreateItem() {
            return new MultiplexSequence(m_direction, m_measuresAreInBits, m_rate, m_numberOfStates);
        }

        internal void UpdateRate(int newRate) {
            m_rate = newRate;
            // Each sequence recomputes its contents' rate.
            foreach (var sequence in this) {
                sequence.UpdateRate(newRate);
            }
        }


        internal void UpdateNumberOfStates(int numberOfStates) {
            m_numberOfStates = numberOfStates;
            // Each sequence passes the count to its identifiers and recomputes its rate.
            foreach (var sequence in this) {
                sequence.UpdateNumberOfStates(numberOfStates);
            }
        }
    }
}
