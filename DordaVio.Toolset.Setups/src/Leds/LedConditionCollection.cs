using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// The LedConditionCollection contains the led conditions attached to a led pattern.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedConditionCollection : SetupElementCollection<LedCondition, LedPattern>
    {
        LedConfigurationNode m_node;

        internal LedConditionCollection()
        {
        }

        /// <summary>
        /// Adds a new condition to the pattern
        /// </summary>
        /// <returns><see cref="LedCondition"/> which has been added</returns>
        public LedCondition Add()
        {
            if (IsReadOnly)
                throw new NotEditableException();

            var condition = CreateItem();
            AddItem(condition);

            return condition;
        }

        /// <summary>
        /// Removes the given conditions
        /// </summary>
        /// <param name="conditions">Conditions which has to be removed</param>
        public void Remove(IEnumerable<LedCondition> conditions)
        {
            // The input is copied to a list first, so a sequence that reads from this collection
            // stays valid while items are removed.
            RemoveItemRange(conditions.ToList());
        }

        /// <see cref="SetupElementCollection{TItem,TParent}.CreateItem"/>
        protected override LedCondition CreateItem()
        {
            return new LedCondition();
        }

        /// <see cref="SetupElementCollection{TItem,TParent}.OnCollectionChanged"/>
        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            base.OnCollectionChanged(args);

            // The configuration node is looked up lazily on the first change that has a parent and
            // then cached.
            if (m_node == null && Parent != null)
                m_node = Parent.FindSetupNode<LedConfigurationNode>();

            // After any add or remove, channels no longer used by a condition are dropped from the
            // configuration.
            if (m_node != null)
                // Remove channels no longer used
                m_node.RemoveUnusedChannels();
        }
    }
}
