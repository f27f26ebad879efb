namespace DordaVio.Toolset.Setups.Validators
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;

    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Validator for <see cref="SetupList{TItem,TValue}"/> that ensures the collection contains at least
    /// the specified number of items.
    /// </summary>
    /// <typeparam name="TSetupElement">The setup element.</typeparam>
    /// <typeparam name="TItem">The setup item.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class MinimumItemCountValidator<TItem, TSetupElement> : ListValidator<TItem, TSetupElement>
        where TSetupElement : SetupElement
    {
        private readonly string m_message;
        private readonly int m_minimumCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="MinimumItemCountValidator{TItem,TSetupElement}"/> class.
        /// </summary>
        /// <param name="minimumCount">Minimum number of items allowed in the collection.</param>
        /// <param name="message">Message used when the validation fails.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="message"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="minimumCount"/> is negative.</exception>
        public MinimumItemCountValidator(int minimumCount, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            // Zero is allowed and makes every collection pass; negative values are rejected.
            if (minimumCount < 0)
            {
                throw new ArgumentOutOfRangeException("minimumCount", minimumCount, "Value cannot be negative.");
            }

            m_minimumCount = minimumCount;
            m_message = message;
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public override IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TItem> items)
        {
            // Counts every entry, including null ones; a null collection throws here.
            var itemCount = items.Count;
            // A count equal to the minimum passes; e.g. minimum 2 with 1 item fails.
            var result = itemCount >= m_minimumCount;

            if (result)
            {
                return Enumerable.Empty<ValidationResult>();
            }

            return new[]
            {
                new ValidationResult(
                    parent,
                    m_message + string.Format(CultureInfo.CurrentCulture, ValidatorsResources.MinimumCurrent, m_minimumCount, itemCount),
                    ValidationSeverity.Error)
            };
        }
    }
}
