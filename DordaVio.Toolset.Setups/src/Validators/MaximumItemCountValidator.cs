namespace DordaVio.Toolset.Setups.Validators
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;

    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Validator for <see cref="SetupList{TItem,TValue}"/> that ensures the collection does not contain more than
    /// the specified number of items.
    /// </summary>
    /// <typeparam name="TSetupElement">The setup element.</typeparam>
    /// <typeparam name="TItem">The setup item.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class MaximumItemCountValidator<TItem, TSetupElement> : ListValidator<TItem, TSetupElement>
        where TSetupElement : SetupElement
    {
        private readonly string m_message;
        private readonly int m_maximumCount;
        private readonly Func<TSetupElement, int> m_getMaximumCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="MaximumItemCountValidator{TItem,TSetupElement}"/> class.
        /// </summary>
        /// <param name="maximumCount">Maximum number of items allowed in the collection.</param>
        /// <param name="message">Message used when the validation fails.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="message"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="maximumCount"/> is negative.</exception>
        public MaximumItemCountValidator(int maximumCount, string message)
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
        /// Initializes a new instance of the <see cref="MaximumItemCountValidator{TItem,TSetupElement}"/> class.
        /// </summary>
        /// <param name="getMaximumCount">Function to retrieve the maximum number of items allowed in the collection.</param>
        /// <param name="message">Message used when the validation fails.</param>
        /// <exception cref="System.ArgumentNullException">If either <paramref name="getMaximumCount"/> or
        /// <paramref name="message"/> are <see langword="null"/>.</exception>
        public MaximumItemCountValidator(Func<TSetupElement, int> getMaximumCount, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            // The message is checked first, so with both invalid the exception names message.
            if (getMaximumCount == null)
            {
                throw new ArgumentNullException("getMaximumCount");
            }

            m_getMaximumCount = getMaximumCount;
            m_message = message;
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public override IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TItem> items)
        {
            // Counts every entry, including null and disabled ones; a null collection throws here.
            var itemCount = items.Count;
            // The delegate, when given, overrides the fixed maximum and is read on every call.
            var maximumCount = m_getMaximumCount != null ? m_getMaximumCount(parent) : m_maximumCount;
            // A count equal to the maximum passes; e.g. maximum 4 with 5 items fails.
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
