/*
 * Validates a list of items as ranges whose start and end are read by two delegates, reporting
 * ranges whose start exceeds their end and ranges that overlap one another. Validate sorts a copy
 * of the items with a shared SortComparer, which collects inverted items and raises a flag when a
 * compared pair overlaps as a side effect of each comparison. If any inversion was collected, only
 * inversions are reported. Otherwise, when the flag is set, a second pass over the sorted copy
 * compares each start with the preceding item's end. The comparer keeps its state between calls,
 * so Reset has to run before every sort.
 */
namespace DordaVio.Toolset.Setups.Validators
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Validator that checks whether ranges extracted from items do not overlap.
    /// </summary>
    /// <typeparam name="TItem">Type parameter of the setup item.</typeparam>
    /// <typeparam name="TValue">Type parameter of the range boundaries.</typeparam>
    /// <typeparam name="TSetupElement">Type parameter of the parent setup element.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
    public class NonOverlappingRangeValidator<TItem, TValue, TSetupElement> : ListValidator<TItem, TSetupElement>
        where TValue : IComparable<TValue>
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// True only when TItem strictly derives from SetupElement; in that case each result names
        /// the offending item, and otherwise the parent.
        /// </summary>
        private static readonly bool s_dataIsSetupElement = typeof(TItem).IsSubclassOf(typeof(SetupElement));
        /// <summary>
        /// One instance per closed generic type, shared by every validator of that type; its
        /// extractors and flags are whatever the last Reset installed.
        /// </summary>
        private static readonly SortComparer s_comparer = new SortComparer();
        private readonly string m_rangesOverlapMessage;
        private readonly string m_rangeInvertedMessage;
        private readonly Func<TItem, TValue> m_startExtractor;
        private readonly Func<TItem, TValue> m_endExtractor;

        private sealed class SortComparer : Comparer<TItem>
        {
            private Func<TItem, TValue> m_startExtractor;
            private Func<TItem, TValue> m_endExtractor;

            /// <inheritdoc/>
            public override int Compare(TItem x, TItem y)
            {
                var compareExpression = 0;
                var xStart = m_startExtractor(x);
                var xEnd = m_endExtractor(x);
                // List.Sort can compare an item with itself; that case only checks the item for
                // inversion and reports equality.
                if (ReferenceEquals(x, y))
                {
                    CheckForInversion(xStart, xEnd, x);
                }
                else
                {
                    var yStart = m_startExtractor(y);
                    var yEnd = m_endExtractor(y);
                    // CheckForInversion runs on every comparison, so an inverted item is added
                    // once per comparison it takes part in; Validate removes the repeats with
                    // Distinct.
                    var invertedItem = CheckForInversion(xStart, xEnd, x);
                    if (CheckForInversion(yStart, yEnd, y))
                    {
                        invertedItem = true;
                    }

                    compareExpression = xStart.CompareTo(yStart);
                    // Equal starts count as an overlap even when one range is inverted, and ties
                    // are then ordered by end.
                    if (compareExpression == 0)
                    {
                        HasOverlappingItems = true;
                        compareExpression = xEnd.CompareTo(yEnd);
                    }
                    else if (!invertedItem)
                    {
                        // Overlap between ranges with different starts is judged only when neither
                        // is inverted. With x first, x overlaps when its end reaches y's start, so
                        // shared endpoints count: [1,3] and [3,5] overlap, while [1,3] and [4,5]
                        // do not.
                        if (compareExpression < 0)
                        {
                            if (xEnd.CompareTo(yStart) >= 0)
                            {
                                HasOverlappingItems = true;
                            }
                        }
                        else
                        {
                            if (yEnd.CompareTo(xStart) >= 0)
                            {
                                HasOverlappingItems = true;
                            }
                        }
                    }
                }

                return compareExpression;
            }

            /// <summary>
            /// Clears the inversion list and overlap flag and installs the extractors; Validate
            /// calls it right before each sort.
            /// </summary>
            public void Reset(Func<TItem, TValue> startExtractor, Func<TItem, TValue> endExtractor)
            {
                this.InvertedItems = null;
                this.HasOverlappingItems = false;
                m_startExtractor = startExtractor;
                m_endExtractor = endExtractor;
            }

            /// <summary>
            /// Gets or sets a value indicating whether this <see cref="SortComparer"/> has overlapping items.
            /// </summary>
            /// <value>
            ///   <c>true</c> if it has overlapping items; otherwise, <c>false</c>.
            /// </value>
            public bool HasOverlappingItems { get; private set; }

            /// <summary>
            /// Gets or sets the inverted items.
            /// </summary>
            /// <value>
            /// The inverted items.
            /// </value>
            public IList<TItem> InvertedItems { get; private set; }

            private bool CheckForInversion(TValue start, TValue end, TItem item)
            {
                var result = false;
                // Inverted means the start is strictly greater than the end; a zero-length range
                // such as [4,4] is not inverted.
                if (start.CompareTo(end) > 0)
                {
                    // The list is created lazily, so InvertedItems stays null when no inversion is
                    // seen, which is what Validate tests.
                    if (this.InvertedItems == null)
                    {
                        this.InvertedItems = new List<TItem>();
                    }

                    this.InvertedItems.Add(item);
                    result = true;
                }

                return result;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NonOverlappingRangeValidator{TItem, TValue, TSetupElement}"/> class.
        /// </summary>
        /// <param name="startExtractor">Funtion delegate that extracts the start value of a range from a <typeparamref name="TItem"/>.</param>
        /// <param name="endExtractor">Funtion delegate that extracts the end value of a range from a <typeparamref name="TItem"/>.</param>
        /// <param name="rangesOverlapMessage">Message that will be added to the <see cref="ValidationResult"/> when two ranges overlap.</param>
        /// <param name="rangeInvertedMessage">Message that will be added to the <see cref="ValidationResult"/> when a range has it's end value less than it's start value.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if either <paramref name="rangesOverlapMessage"/>, <paramref name="rangeInvertedMessage"/>
        /// <paramref name="startExtractor"/> or <paramref name="endExtractor"/> are <see langword="null"/>.
        /// </exception>
        public NonOverlappingRangeValidator(
            Func<TItem, TValue> startExtractor,
            Func<TItem, TValue> endExtractor,
            string rangesOverlapMessage,
            string rangeInvertedMessage)
        {
            // Each extractor is null-checked, and each message must be non-empty; an empty string
            // also throws ArgumentNullException.
            if (startExtractor == null)
            {
                throw new ArgumentNullException("startExtractor");
            }

            if (endExtractor == null)
            {
                throw new ArgumentNullException("endExtractor");
            }

            if (string.IsNullOrEmpty(rangesOverlapMessage))
            {
                throw new ArgumentNullException("rangesOverlapMessage");
            }

            if (string.IsNullOrEmpty(rangeInvertedMessage))
            {
                throw new ArgumentNullException("rangeInvertedMessage");
            }

            m_startExtractor = startExtractor;
            m_endExtractor = endExtractor;
            m_rangesOverlapMessage = rangesOverlapMessage;
            m_rangeInvertedMessage = rangeInvertedMessage;
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public override IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TItem> items)
        {
            Collection<ValidationResult> validationResults = null;

            // An empty collection gives no comparisons and an empty result; a null collection
            // throws at Count.
            if (items.Count > 0)
            {
                // Sorting a copy leaves the caller's collection in its own order.
                var sortedItems = new List<TItem>(items);
                // Reset must come before Sort because the comparer's flags and list survive from
                // the previous call.
                s_comparer.Reset(m_startExtractor, m_endExtractor);
                sortedItems.Sort(s_comparer);
                // Inversions take precedence: when any were collected, overlap results are not
                // produced in this call.
                if (s_comparer.InvertedItems != null)
                {
                    // Distinct collapses the repeats the comparer added, so each inverted item
                    // gets one result.
                    foreach (var invertedItem in s_comparer.InvertedItems.Distinct())
                    {
                        if (validationResults == null)
                        {
                            validationResults = new Collection<ValidationResult>();
                        }

                        validationResults.Add(
                            new ValidationResult(
                                s_dataIsSetupElement ? invertedItem as SetupElement : parent,
                                m_rangeInvertedMessage,
                                ValidationSeverity.Error));
                    }
                }
                else if (s_comparer.HasOverlappingItems)
                {
                    // leftValue carries the end of the previous item in sorted order, previousItem
                    // holds that item, and currentErrorReported records whether the previous item
                    // already has an overlap result.
                    var leftValue = default(TValue);
                    var previousItem = default(TItem);
                    var currentErrorReported = false;
                    var firstRun = true;
                    foreach (var item in sortedItems)
                    {
                        if (firstRun)
                        {
                            firstRun = false;
                        }
                        else
                        {
                            var rightValue = m_startExtractor(item);
                            // Because the copy is sorted by start, an overlap with the previous
                            // item shows up as a start at or before that item's end.
                            if (rightValue.CompareTo(leftValue) <= 0)
                            {
                                if (validationResults == null)
                                {
                                    validationResults = new Collection<ValidationResult>();
                                }

                                // For example, with [1,4], [3,6], [5,8], the check 3 <= 4 reports
                                // [1,4] and [3,6]; then 5 <= 6 reports only [5,8], since [3,6] was
                                // already reported.
                                if (!currentErrorReported)
                                {
                                    validationResults.Add(
                                        new ValidationResult(
                                            s_dataIsSetupElement ? previousItem as SetupElement : parent,
                                            m_rangesOverlapMessage,
                                            ValidationSeverity.Error));
                                }

                                validationResults.Add(
                                    new ValidationResult(
                                        s_dataIsSetupElement ? item as SetupElement : parent,
                                        m_rangesOverlapMessage,
                                        ValidationSeverity.Error));
                                currentErrorReported = true;
                            }
                            else
                            {
                                // A gap ends the run, so the next overlap reports both of its
                                // items again.
                                currentErrorReported = false;
                            }
                        }

                        previousItem = item;
                        leftValue = m_endExtractor(item);
                    }
                }
            }

            // Null stands for no findings and is turned into an empty sequence.
            return validationResults ?? System.Linq.Enumerable.Empty<ValidationResult>();
        }
    }
}
