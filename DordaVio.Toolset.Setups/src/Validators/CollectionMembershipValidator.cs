/*
 * Checks one value against a collection computed from the parent element. Depending on the kind,
 * the collection must either contain the value or exclude it, and the check returns one error or
 * null. On failure the message is formatted with a description of the collection's values and with
 * the value itself. Each value is rendered through an optional formatter delegate or format
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;

namespace DordaVio.Toolset.Setups.Validators
{
  /// <summary>
  /// This validator checks that the value belongs to a given collection.
  /// </summary>
  /// <typeparam name="TValue">Type of value to be validated</typeparam>
  /// <typeparam name="TSetupElement">Type of parent setup element to which values being validated belong.</typeparam>
  public class CollectionMembershipValidator<TValue, TSetupElement>
    : ValueValidator<TValue, TSetupElement>
    where TSetupElement : SetupElement
  {
    /// <summary>
    /// The message is formatted with {0} as the collection description and {1} as the value. Values
    /// are rendered with ToString unless a format string or formatter is given.
    /// </summary>
    public CollectionMembershipValidator(Func<TSetupElement, IEnumerable<TValue>> collection, CollectionMembershipKind kind, string message)
    {
      if (collection == null) throw new ArgumentNullException("collection");
      if (string.IsNullOrEmpty(message)) throw new ArgumentNullException("message");

      m_collection = collection;
      m_kind = kind;
      m_message = message;
    }

    /// <summary>
    /// valueFormat is a composite format applied to each value as {0}, both in the collection
    /// description and in the message.
    /// </summary>
    public CollectionMembershipValidator(Func<TSetupElement, IEnumerable<TValue>> collection, CollectionMembershipKind kind, string message, string valueFormat)
      : this(collection, kind, message)
    {
      if (string.IsNullOrEmpty(valueFormat)) throw new ArgumentNullException("valueFormat");

      m_valueFormat = valueFormat;
    }

    /// <summary>
    /// The formatter replaces any format string for every value that is rendered.
    /// </summary>
    public CollectionMembershipValidator(Func<TSetupElement, IEnumerable<TValue>> collection, CollectionMembershipKind kind, string message, Func<TValue, string> formatter)
    {
      if (collection == null) throw new ArgumentNullException("collection");
      if (string.IsNullOrEmpty(message)) throw new ArgumentNullException("message");
      if (formatter == null) throw new ArgumentNullException("formatter");

      m_collection = collection;
      m_kind = kind;
      m_message = message;
      m_formatter = formatter;
    }

    /// <summary>
    /// Validate value.
    /// </summary>
    /// <param name="parent">Parent setup element.</param>
    /// <param name="value">Value to be checked.</param>
    /// <returns>Validation result.</returns>
    public override ValidationResult Validate(TSetupElement parent, TValue value)
    {
      ValidationResult result = null;
      // The delegate runs on each call, and its result is read up to three times: by Any, by
      // Contains and by the description loop.
      var collection = m_collection(parent);
      var failsCheck = false;
      string collectionDescription = null;

      if (collection.Any())
      {
        // Fails when the value is present for CollectionExcludesValue, or absent for
        // CollectionContainsValue. Example: CollectionContainsValue with collection 1, 2, 3 and
        // value 5 gives false == false, so the check fails with the description "1, 2, 3".
        if (collection.Contains(value) == (m_kind == CollectionMembershipKind.CollectionExcludesValue))
        {
          failsCheck = true;
          // The description is built on the first failure and kept in the field. Later failing
          // calls reuse it without reading the collection's values again.
          if (m_collectionValuesDescription == null)
          {
            var builder = new StringBuilder();
            var first = true;
            foreach (var val in collection)
            {
              if (first)
                first = false;
              else
                builder.Append(", ");

              if (m_formatter != null)
                builder.Append(m_formatter(val));
              else
                if (m_valueFormat != null)
                  builder.AppendFormat(CultureInfo.CurrentCulture, m_valueFormat, val);
                else
                  builder.Append(val.ToString());
            }

            m_collectionValuesDescription = builder.ToString();
          }

          collectionDescription = m_collectionValuesDescription;
        }
      }
      else
      {
        // An empty collection fails only CollectionContainsValue, described by a resource text;
        // CollectionExcludesValue passes.
        if (m_kind == CollectionMembershipKind.CollectionContainsValue)
        {
          failsCheck = true;
          collectionDescription = ValidatorsResources.CollectionMembershipValidatorEmptyCollectionDescription;
        }
      }

      if (failsCheck)
      {
        string message;

        if (m_formatter != null)
          message = string.Format(CultureInfo.CurrentCulture, m_message, collectionDescription, m_formatter(value));
        else
          if (m_valueFormat != null)
            message = string.Format(CultureInfo.CurrentCulture, m_message, collectionDescription, string.Format(CultureInfo.CurrentCulture, m_valueFormat, value));
          else
            message = string.Format(CultureInfo.CurrentCulture, m_message, collectionDescription, value);

        result = new ValidationResult(parent, message, ValidationSeverity.Error);
      }

      // Null means the value passed.
      return result;
    }

    private readonly Func<TSetupElement, IEnumerable<TValue>> m_collection;
    private readonly CollectionMembershipKind m_kind;
    private readonly string m_message;
    private readonly string m_valueFormat;
    private readonly Func<TValue, string> m_formatter;
    private string m_collectionValuesDescription;

  }
}
