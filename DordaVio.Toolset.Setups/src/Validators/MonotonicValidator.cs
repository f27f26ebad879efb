/*
 * Checks that values extracted from the items, in the collection's enumeration order, follow the
 * direction the MonotonicMode requires. Each error is reported for the later item of an offending
 * adjacent pair. Increasing and decreasing modes reject steps the wrong way. Monotonic modes lock
 * in the direction of the first non-equal step and reject later steps against it, and strict modes
 * also reject equal steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections;

namespace DordaVio.Toolset.Setups.Validators
{
  /// <summary>
  /// Validator that checks that a value of one of the collection properties corresponding to values of an item in 
  /// a collection satisfies the condition for monotonicity.
  /// </summary>
  /// <typeparam name="TItem">Type of item in collection.</typeparam>
  /// <typeparam name="TSetupElement">Type of parent setup element to which values being validated belong.</typeparam>
  /// <typeparam name="TValue">Type of value of property in item.</typeparam>
  public class MonotonicValidator<TItem, TValue, TSetupElement>
    : ListValidator<TItem, TSetupElement>
    where TValue : IComparable<TValue>
    where TSetupElement : SetupElement
  {
    /// <summary>
    /// True when TItem derives from SetupElement; errors then point at the item, otherwise at the
    /// parent.
    /// </summary>
    static readonly bool s_dataIsSetupElement = typeof(TItem).IsSubclassOf(typeof(SetupElement));

    /// <summary>
    /// The same message is used for every error and is not formatted.
    /// </summary>
    public MonotonicValidator(Func<TItem, TValue> extractor, MonotonicMode mode, string message)
    {
      if (extractor == null) throw new ArgumentNullException("extractor");
      if (string.IsNullOrEmpty(message)) throw new ArgumentNullException("message");

      m_mode = mode;
      m_message = message;
      m_extractor = extractor;
    }

    /// <summary>
    /// Validate items.
    /// </summary>
    /// <param name="parent">Parent setup element.</param>
    /// <param name="items">Collection containing items to be validated.</param>
    /// <returns>Sequence of validation results.</returns>
    public override IEnumerable<ValidationResult> Validate(TSetupElement parent, ICollection<TItem> items)
    {
      Collection<ValidationResult> results = null;
      // checkCassette becomes true once a Monotonic mode has seen its first non-equal step.
      // deviatesPositively then records whether that step fell (true) or rose (false).
      var checkCassette = false;
      var deviatesPositively = false;

      var first = true;
      var previousValue = default(TValue);

      foreach (var item in items)
      {
        if (first)
        {
          first = false;
          previousValue = m_extractor(item);
        }
        else
        {
          var value = m_extractor(item);
          // A cmp above zero means the value fell from the previous one; below zero means it rose.
          var cmp = previousValue.CompareTo(value);

          // Each step compares neighbours, so the previous value moves on even when an error is
          // reported.
          previousValue = value;

          if (cmp > 0)
          {
            if (m_mode == MonotonicMode.Increasing || m_mode == MonotonicMode.StrictlyIncreasing)
            {
              if (results == null)
                results = new Collection<ValidationResult>();

              results.Add(new ValidationResult(s_dataIsSetupElement ? item as SetupElement : parent,
                      m_message,
                      ValidationSeverity.Error));
            }
            else
            {
              if (m_mode == MonotonicMode.Monotonic || m_mode == MonotonicMode.StrictlyMonotonic)
              {
                // The first falling step fixes the direction as falling and is never itself an
                // error.
                if (!checkCassette)
                {
                  checkCassette = true;
                  deviatesPositively = true;
                }
                else
                {
                  // Example in Monotonic mode with values 1, 3, 2, 4: 1 to 3 rises and fixes the
                  // direction as rising. 3 to 2 falls, so the item holding 2 gets an error, and 2
                  // to 4 rises and passes.
                  if (!deviatesPositively)
                  {
                    if (results == null)
                      results = new Collection<ValidationResult>();

                    results.Add(new ValidationResult(s_dataIsSetupElement ? item as SetupElement : parent,
                      m_message,
                      ValidationSeverity.Error));
                  }
                }
              }
            }
          }
          else if (cmp < 0)
          {
            if (m_mode == MonotonicMode.Decreasing || m_mode == MonotonicMode.StrictlyDecreasing)
            {
              if (results == null)
                results = new Collection<ValidationResult>();

              results.Add(new ValidationResult(s_dataIsSetupElement ? item as SetupElement : parent,
                      m_message,
                      ValidationSeverity.Error));
            }
            else
            {
              if (m_mode == MonotonicMode.Monotonic || m_mode == MonotonicMode.StrictlyMonotonic)
              {
                if (!checkCassette)
                {
                  // The first rising step fixes the direction as rising and is never itself an
                  // error.
                  checkCassette = true;
                  deviatesPositively = false;
                }
                else
                {
                  if (deviatesPositively)
                  {
                    if (results == null)
                      results = new Collection<ValidationResult>();

                    results.Add(new ValidationResult(s_dataIsSetupElement ? item as SetupElement : parent,
                      m_message,
                      ValidationSeverity.Error));
                  }
                }
              }
            }
          }
          else
          {
            // Equal neighbours fail only in the strict modes; in Monotonic modes they neither fix
            // nor break the direction.
            if (m_mode == MonotonicMode.StrictlyDecreasing
              || m_mode == MonotonicMode.StrictlyIncreasing
              || m_mode == MonotonicMode.StrictlyMonotonic)
            {
              if (results == null)
                results = new Collection<ValidationResult>();

              results.Add(new ValidationResult(s_dataIsSetupElement ? item as SetupElement : parent,
                      m_message,
                      ValidationSeverity.Error));
            }
          }
        }
      }

      // Fewer than two items never produce an error, and an empty sequence rather than null is
      // returned.
      return results != null ? results : Enumerable.Empty<ValidationResult>();
    }

    readonly MonotonicMode m_mode;
    readonly string m_message;
    readonly Func<TItem, TValue> m_extractor;
  }
}
