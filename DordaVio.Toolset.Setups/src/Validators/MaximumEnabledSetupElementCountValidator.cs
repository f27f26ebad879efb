namespace DordaVio.Toolset.Setups.Validators
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;

    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Validator for <see cref="SetupList{TItem, TValue}"/> that ensures the collection does not contain more than
    /// the specified number of enabled items.
    /// </summary>
    /// <typeparam name="TSetupElement">The setup element.</typeparam>
    /// <typeparam name="TItem">The setup item.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class MaximumEnabledSetupElementCountValidator<TItem, TSetupElement> : ListValidator<TItem, TSetupElement>
        where TItem : SetupElement
        where TSetupElement : SetupElement
    {
        private readonly string m_message;
        private readonly int m_maximumCount;
        private readonly Func<TSetupElement, int> m_getMaximumCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="MaximumEnabledSetupElementCountValidator{TItem, TSetupElement}"/> class.
        /// </summary>
        /// <param name="maximumCount">Maximum number of enabled items allowed in the collection.</param>
        /// <param name="message">Message used when the validation fails.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="message"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="maximumCount"/> is negative.</exception>
        public MaximumEnabledSetupElementCountValidator(int maximumCount, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            // A negative maximum could never be met, so it is rejected at construction.
            if (maximumCount < 0)
            {
                throw new ArgumentOutOfRangeException("maximumCount", maximumCount, "Value cannot be negative.");
            }

            m_maximumCount = maximumCount;
            m_message = message;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MaximumEnabledSetupElementCountValidator{TItem, TSetupElement}"/> class.
        /// </summary>
        /// <param name="getMaximumCount">Function to retrieve the maximum number of enabled
        /// items allowed in the collection.</param>
        /// <param name="message">Message used when the validation fails.</param>
        /// <exception cref="System.ArgumentNullException">If either <paramref name="getMaximumCount"/> or
        /// <paramref name="message"/> are <see langword="null"/>.</exception>
        public MaximumEnabledSetupElementCountValidator(Func<TSetupElement, int> getMaximumCount, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            // The message is checked before the delegate, so with both invalid the exception names
            // message.
            if (getMaximumCount == null)
            {
                throw new ArgumentNullException("getMaximumCount");
            }

            m_getMaximumCount = getMaximumCount;
            m_message = message;
        }

        /// <summary>
        /// Validates the value.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="items">The value.</param>
        /// <returns>Collection of validation results.</returns>
        public override IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TItem> items)
        {
            // Unlike the total-count validator, a null collection is rejected explicitly here.
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            // Null entries and disabled items are not counted; e.g. three items with one disabled
            // and one null count as 1.
            var itemCount = items.Count(item => item != null && item.IsEnabled);
            // A delegate, when given, takes precedence over the fixed maximum and is evaluated on
            // each call.
            var maximumCount = m_getMaximumCount != null ? m_getMaximumCount(parent) : m_maximumCount;
            // Reaching the maximum exactly is valid; only exceeding it fails.
            var result = itemCount <= maximumCount;

            if (result)
            {
                return Enumerable.Empty<ValidationResult>();
            }

            return new[]
            {
                new ValidationResult(
                    parent,
                    m_message + string.Format(CultureInfo.CurrentCulture, ValidatorsResources.MaximumCurrent, maximumCount, itemCount),
                    ValidationSeverity.Error)
            };
        }
    }
}
