/*
 * Reports every enabled item whose extracted value equals another enabled item's value, each as an
 * error. Validate copies the items into a list and sorts it by value with SortComparer. While
 * sorting, SortComparer notes whether any two distinct items compared equal. Only then does a
 * linear scan of the sorted list pair each enabled item with the previous enabled one and emit
 * errors for each run of equal values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Linq;

namespace DordaVio.Toolset.Setups.Validators
{
  /// <summary>
  /// Validator that checks that a value of one of the collection properties 
  /// corresponding to values of an item in a collection satisfy all the specified conditions.
  /// </summary>
  /// <typeparam name="TItem">Type of item in collection.</typeparam>
  /// <typeparam name="TSetupElement">Type of parent setup element to which values being validated belong.</typeparam>
  /// <typeparam name="TValue">Type of value of property in item.</typeparam>
  public class AllUniqueValidator<TItem, TValue, TSetupElement>
    : ListValidator<TItem, TSetupElement>
    where TSetupElement : SetupElement
  {
    /// <summary>
    /// True when TItem derives from SetupElement. In that case errors point at the offending items
    /// and disabled items are skipped; otherwise errors point at the parent.
    /// </summary>
    static readonly bool s_dataIsSetupElement = typeof(TItem).IsSubclassOf(typeof(SetupElement));

    /// <summary>
    /// Orders items by extracted value and, as a side effect, records whether any comparison saw
    /// equal values. Reset must be called before each sort to clear that flag and set the extractor
    /// and value comparer.
    /// </summary>
    sealed class SortComparer : Comparer<TItem>
    {
      public override int Compare(TItem x, TItem y)
      {
        var xValue = m_extractor(x);
        var yValue = m_extractor(y);
        var result = m_valueComparer.Compare(xValue, yValue);

        // Sorting may compare an item with itself, so for reference types an equal result counts
        // only between different objects. Value-type items cannot be told apart this way, so for
        // them any equal result counts.
        if (result == 0)
          HasDuplicates = HasDuplicates || s_isValueType || !object.ReferenceEquals(x, y);

        return result;
      }

      public void Reset(Func<TItem, TValue> extractor, IComparer<TValue> valueComparer)
      {
        HasDuplicates = false;
        m_extractor = extractor;
        m_valueComparer = valueComparer;
      }

      public bool HasDuplicates { get; private set; }

      Func<TItem, TValue> m_extractor;
      IComparer<TValue> m_valueComparer;

      static readonly bool s_isValueType = typeof(TItem).IsValueType;
    }

    /// <summary>
    /// The message may hold a {0} placeholder, which is filled with the duplicated value; without
    /// one the message is used as is. Values are compared with Comparer&lt;TValue&gt;.Default.
    /// </summary>
    public AllUniqueValidator(Func<TItem, TValue> extractor, string message)
    {
      if (extractor == null) throw new ArgumentNullException("extractor");
      if (string.IsNullOrEmpty(message)) throw new ArgumentNullException("message");

      m_extractor = extractor;
      m_message = message;
      m_supplyMessageWithValue = message.Contains("{0}");
      m_comparer = Comparer<TValue>.Default;
    }

    /// <summary>
    /// Same as above, except that the given comparer decides ordering and equality of values.
    /// </summary>
    public AllUniqueValidator(Func<TItem, TValue> extractor, string message, IComparer<TValue> comparer)
    {
      if (extractor == null) throw new ArgumentNullException("extractor");
      if (string.IsNullOrEmpty(message)) throw new ArgumentNullException("message");
      if (comparer == null) throw new ArgumentNullException("comparer");

      m_extractor = extractor;
      m_message = message;
      m_supplyMessageWithValue = message.Contains("{0}");
      m_comparer = comparer;
    }

    /// <summary>
    /// Validate items.
    /// </summary>
    /// <param name="parent">Parent setup element.</param>
    /// <param name="items">Collection containing items to be validated.</param>
    /// <returns>Sequence of validation results.</returns>
    public override IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TItem> items)
    {
      if (items == null) throw new ArgumentNullException("items");

      Collection<ValidationResult> results = null;

      // Fewer than two items cannot hold duplicates, so the sort is skipped and an empty result is
      // returned.
      if (items.Count > 1)
      {
        // Sorting a copy leaves the caller's collection order untouched and brings equal values
        // next to each other.
        var sortedArray = new List<TItem>(items);

        var sortComparer = new SortComparer();
        sortComparer.Reset(m_extractor, m_comparer);
        sortedArray.Sort(sortComparer);
        // The flag also counts disabled items, so it only tells that the scan is worth doing; the
        // scan below decides which errors are reported.
        if (sortComparer.HasDuplicates)
        {
          // The array is sorted by value
          var duplicateFound = false;
          var first = true;
          var previousValue = default(TValue);
          var previousItem = default(TItem);

          foreach (var item in sortedArray)
          {
            var deviceSetting = item as SetupElement;
            // A disabled SetupElement is skipped entirely and does not become the previous item,
            // so equal values on either side of it are still paired.
            if (!s_dataIsSetupElement || deviceSetting.IsEnabled)
            {
              var value = m_extractor(item);
              if (first)
                first = false;
              else
              {
                // Example: enabled values sorted as 3, 5, 5, 5, 7. The second 5 gives an error for
                // itself and, since no run was open, one for the first 5. The third 5 adds only
                // its own error, and 7 closes the run, giving three errors in all.
                if (m_comparer.Compare(previousValue, value) == 0)
                {
                  if (results == null)
                    results = new Collection<ValidationResult>();

                  var message = m_supplyMessageWithValue ? string.Format(CultureInfo.CurrentCulture, m_message, value) : m_message;

                  results.Add(new ValidationResult(s_dataIsSetupElement ? item as SetupElement : parent,
                    message,
                    ValidationSeverity.Error));

                  if (!duplicateFound)
                    results.Add(new ValidationResult(s_dataIsSetupElement ? previousItem as SetupElement : parent,
                      message,
                      ValidationSeverity.Error));

                  duplicateFound = true;
                }
                else
                  duplicateFound = false;
              }
              previousValue = value;
              previousItem = item;
            }
          }
        }
      }
      // Returns an empty sequence rather than null when nothing was reported.
      return results != null ? results : Enumerable.Empty<ValidationResult>();
    }

    readonly Func<TItem, TValue> m_extractor;
    readonly string m_message;
    readonly bool m_supplyMessageWithValue;
    readonly IComparer<TValue> m_comparer;
  }
}
