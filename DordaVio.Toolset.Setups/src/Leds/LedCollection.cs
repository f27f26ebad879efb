/*
 * Holds the fixed set of Led items of one LedPattern, each built with its pattern and its
 * zero-based position, and grows or shrinks that set only at the end when the LED count changes.
 * Each item is identified for serialization by a string made from its index, written and read as a
 * length-prefixed BinaryWriter string. Between StartUpgrading and StopUpgrading the identifier
 * switches to a second, offset naming form, so those calls must bracket any step that needs that
 * form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// The LedCollection class contains the LEDs belonging to a <see cref="LedPattern"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class LedCollection : FixedContentSetupElementCollection<Led, LedPattern, string>
    {
        /// <summary>
        /// Selects the identifier format in GetIdentifier; set only by StartUpgrading and cleared
        /// by StopUpgrading.
        /// </summary>
        bool m_isUpgrading;

        internal LedCollection()
            : base(false)
        {
        }

        internal void Initialize(LedPattern pattern, int count)
        {
            // The guard only tests for existing items, so an earlier call with a count of zero
            // leaves the collection empty and does not block a second call.
            if (Enumerable.Any(this))
                throw new InvalidOperationException("The collection can only be initialized once");

            // Items are gathered first and then added in one range call rather than one at a time.
            var items = new List<Led>();
            for (int i = 0; i < count; i++)
                items.Add(new Led(pattern, i));

            AddItemRange(items);
        }

        internal void Update(LedPattern pattern, int newCount)
        {
            if (newCount > Count)
            {
                var items = new List<Led>();
                // Starting at the current Count keeps existing items and their indexes; for
                // example Count 4 and newCount 6 adds Led 4 and Led 5.
                for (int i = Count; i < newCount; i++)
                    items.Add(new Led(pattern, i));

                AddItemRange(items);
            }
            else if (newCount < Count)
            {
                // Removes from the end downward so the remaining items keep their indexes; Count 6
                // and newCount 4 removes index 5, then 4. An equal count changes nothing.
                for (int i = Count - 1; i >= newCount; i--)
                    RemoveAt(i);
            }
        }

        internal void StartUpgrading()
        {
            m_isUpgrading = true;
        }

        internal void StopUpgrading()
        {
            m_isUpgrading = false;
        }
        
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method will be called a lot during serialization")]
        protected override string GetIdentifier(Led item)
        {
            // For index 0 this gives "ICD LED 9" while upgrading and "LED 0" otherwise.
            var identifier = m_isUpgrading ?
                string.Format(CultureInfo.InvariantCulture, "ICD LED {0}", item.Index + 9) :
                string.Format(CultureInfo.InvariantCulture, "LED {0}", item.Index);

            return identifier;
        }
        
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "This method will be called a lot during serialization")]
        protected override string ReadIdentifier(BinaryReader reader)
        {
            // Pairs with WriteIdentifier, which writes the identifier as a length-prefixed string.
            return reader.ReadString();
        }
        
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "This method will be called a lot during serialization")]
        protected override void WriteIdentifier(string id, BinaryWriter writer)
        {
            writer.Write(id);
        }
    }
}
