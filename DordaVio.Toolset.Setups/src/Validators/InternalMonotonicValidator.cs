namespace DordaVio.Toolset.Setups.Validators
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;

    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Validator that checks whether some property (extracted with a function delegate) forms a monotonic value
    /// compared to the rest of the items.
    /// </summary>
    /// <typeparam name="TItem">Type parameter of the setup item.</typeparam>
    /// <typeparam name="TValue">Type parameter of the value to check for monotonicity.</typeparam>
    /// <typeparam name="TSetupElement">Type parameter of the parent setup element.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
    internal class InternalMonotonicValidator<TItem, TValue, TSetupElement> : ListValidator<TItem, TSetupElement>
        where TValue : IComparable<TValue>
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// When items are setup elements, errors point at the offending item rather than the
        /// parent.
        /// </summary>
        private static readonly bool s_dataIsSetupElement = typeof(TItem).IsSubclassOf(typeof(SetupElement));
        private readonly Func<TItem, TValue> m_extractor;
        private readonly InternalMonotonicMode m_mode;
        private readonly string m_message;

        /// <summary>
        /// Initializes a new instance of the <see cref="InternalMonotonicValidator{TItem, TValue, TSetupElement}"/> class.
        /// </summary>
        /// <param name="extractor">Function delegate that extracts the value to check monotonicity for from a
        /// <typeparamref name="TItem"/>.</param>
        /// <param name="mode">Monotonicity property to check.</param>
        /// <param name="message">Message to add to the resulting <see cref="ValidationResult"/>.</param>
        /// <exception cref="ArgumentNullException">If either <paramref name="message"/> or
        /// <paramref name="extractor"/> are <see langword="null"/>.</exception>
        internal InternalMonotonicValidator(Func<TItem, TValue> extractor, InternalMonotonicMode mode, string message)
        {
            if (extractor == null)
            {
                throw new ArgumentNullException("extractor");
            }

            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            m_mode = mode;
            m_message = message;
            m_extractor = extractor;
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TItem> items)
        {
            // Allocated only on the first error, so the common valid case creates no collection.
            Collection<ValidationResult> validationResults = null;

            // Our initial monotonic trend is undetermined
            var monotonicIncreasingWasFixed = false;
            // This is meaningful only once monotonicIncreasingWasFixed is true; for the monotonic
            // modes the first unequal pair fixes the direction.
            var monotonicIncreasing = false;

            // These will hold our neighbors' values
            var leftValue = default(TValue);

            // Setup the iterator
            var firstRun = true;

            // Empty and single-item collections never fail because no pair is ever compared.
            foreach (var item in items)
            {
                // The extractor runs on each item, so a null item depends on how the delegate
                // handles null.
                var cValue = m_extractor(item);

                // If the extractor didn't get the first value yet, get it, and skip to the second item
                if (firstRun)
                {
                    firstRun = false;
                    leftValue = cValue;
                    continue; // Nothing more to do on the first item, need 2 to analyze.
                }

                // Compares each item with its predecessor only; e.g. 1, 3, 2 gives 3 against 2,
                // which is a decrease.
                var compareExpression = leftValue.CompareTo(cValue);
                // Advances the window so the next iteration compares against this item.
                leftValue = cValue;

                // Do we break strict increase
                if (compareExpression > 0)
                {
                    if (m_mode == InternalMonotonicMode.StrictlyIncreasing || m_mode == InternalMonotonicMode.Increasing)
                    {
                        if (validationResults == null)
                        {
                            validationResults = new Collection<ValidationResult>();
                        }

                        validationResults.Add(
                            new ValidationResult(
                                s_dataIsSetupElement ? item as SetupElement : parent,
                                m_message,
                                ValidationSeverity.Error));
                        // Only the first violation is reported; the result names the item that
                        // broke the order.
                        break;
                    }

                    if (m_mode == InternalMonotonicMode.Monotonic || m_mode == InternalMonotonicMode.StrictlyMonotonic)
                    {
                        if (!monotonicIncreasingWasFixed)
                        {
                            monotonicIncreasingWasFixed = true;
                            // The first decrease or increase fixes the direction; e.g. 5, 3, 4
                            // fixes decreasing at 5 to 3 and then fails at 4.
                            monotonicIncreasing = true;
                        }
                        else if (!monotonicIncreasing)
                        {
                            if (validationResults == null)
                            {
                                validationResults = new Collection<ValidationResult>();
                            }

                            validationResults.Add(
                                new ValidationResult(
                                    s_dataIsSetupElement ? item as SetupElement : parent,
                                    m_message,
                                    ValidationSeverity.Error));
                            break;
                        }
                    }
                }
                else if (compareExpression < 0)
                {
                    // Do we break strict decrease
                    if (m_mode == InternalMonotonicMode.Decreasing || m_mode == InternalMonotonicMode.StrictlyDecreasing)
                    {
                        if (validationResults == null)
                        {
                            validationResults = new Collection<ValidationResult>();
                        }

                        validationResults.Add(
                            new ValidationResult(
                                s_dataIsSetupElement ? item as SetupElement : parent,
                                m_message,
                                ValidationSeverity.Error));
                        break;
                    }

                    if (m_mode == InternalMonotonicMode.Monotonic || m_mode == InternalMonotonicMode.StrictlyMonotonic)
                    {
                        if (!monotonicIncreasingWasFixed)
                        {
                            monotonicIncreasingWasFixed = true;
                            monotonicIncreasing = false;
                        }
                        else if (monotonicIncreasing)
                        {
                            if (validationResults == null)
                            {
                                validationResults = new Collection<ValidationResult>();
                            }

                            validationResults.Add(
                                new ValidationResult(
                                    s_dataIsSetupElement ? item as SetupElement : parent,
                                    m_message,
                                    ValidationSeverity.Error));
                            break;
                        }
                    }
                }
                else
                {
                    // We break strict if we have two equal consecutive values while we were after a
                    // strict order that we didn't break.
                    if (m_mode == InternalMonotonicMode.StrictlyDecreasing ||
                        m_mode == InternalMonotonicMode.StrictlyIncreasing ||
                        m_mode == InternalMonotonicMode.StrictlyMonotonic)
                    {
                        if (validationResults == null)
                        {
                            validationResults = new Collection<ValidationResult>();
                        }

                        validationResults.Add(
                            new ValidationResult(
                                s_dataIsSetupElement ? item as SetupElement : parent,
                                m_message,
                                ValidationSeverity.Error));
                        break;
                    }
                }
            }

            // An empty sequence, never null, signals success.
            return validationResults ?? System.Linq.Enumerable.Empty<ValidationResult>();
        }
    }
}
