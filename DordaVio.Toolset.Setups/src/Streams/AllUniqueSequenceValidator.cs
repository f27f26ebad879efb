using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Checks that a value taken from the sub-items of the items of a list is unique across all items: e.g. that the
    /// identifier values of the sequences of a multiplexed region are unique in the whole region. Each sub-item whose
    /// value is taken by another (enabled) one is reported.
    /// </summary>
    /// <typeparam name="TItem">The type of the items of the list.</typeparam>
    /// <typeparam name="TSubItem">The type of the sub-items of an item.</typeparam>
    /// <typeparam name="TValue">The type of the value that must be unique.</typeparam>
    /// <typeparam name="TSetupElement">The type of the element holding the list.</typeparam>
    public sealed class AllUniqueSequenceValidator<TItem, TSubItem, TValue, TSetupElement> : ListValidator<TItem, TSetupElement>
        where TSetupElement : SetupElement
    {
        private readonly Func<TItem, IEnumerable<TSubItem>> m_subItems;
        private readonly Func<TSubItem, TValue> m_extractor;
        private readonly string m_message;

        /// <summary>Initializes a new instance of the validator.</summary>
        /// <param name="subItems">Gives the sub-items of an item.</param>
        /// <param name="extractor">Gives the value of a sub-item.</param>
        /// <param name="message">The message of a finding; {0}, when present, receives the value.</param>
        public AllUniqueSequenceValidator(Func<TItem, IEnumerable<TSubItem>> subItems, Func<TSubItem, TValue> extractor, string message)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));
            m_subItems = subItems ?? throw new ArgumentNullException(nameof(subItems));
            m_extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
            m_message = message;
        }

        /// <inheritdoc/>
        public override IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TItem> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            var entries = items
                .Where(item => !(item is SetupElement element) || element.IsEnabled)
                .SelectMany(item => (m_subItems(item) ?? Enumerable.Empty<TSubItem>()).Select(subItem => new { Item = item, SubItem = subItem }))
                .ToList();

            var results = new List<ValidationResult>();
            foreach (var group in entries.GroupBy(entry => m_extractor(entry.SubItem)).Where(g => g.Count() > 1))
            {
                var message = m_message.Contains("{0}") ? string.Format(CultureInfo.CurrentCulture, m_message, group.Key) : m_message;
                foreach (var entry in group)
                {
                    var source = entry.SubItem as SetupElement ?? entry.Item as SetupElement ?? parent;
                    results.Add(new ValidationResult(source, message, ValidationSeverity.Error));
                }
            }
            return results;
        }
    }
}
