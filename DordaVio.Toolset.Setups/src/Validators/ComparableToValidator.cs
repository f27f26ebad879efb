/*
 * Checks a value against a second value that a delegate reads from the parent element, using one
 * of six ComparisonKind relations. It returns an Error ValidationResult when the relation fails
 * and null when it holds. Validate calls the delegate on every check, so the bound follows the
 * parent's current state, and that bound fills the message's {0} placeholder.
 */
namespace DordaVio.Toolset.Setups.Validators
{
    using System;
    using System.Globalization;

    using DordaVio.Toolset.Setups;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ComparableToValidator<TValue, TSetupElement> : ValueValidator<TValue, TSetupElement>
        where TValue : IComparable<TValue>
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// Computed once per closed generic type, and true only for types strictly derived from
        /// SetupElement; when it is set, a failure is attached to the value itself instead of the
        /// parent.
        /// </summary>
        private static readonly bool s_dataIsSetupElement = typeof(TValue).IsSubclassOf(typeof(SetupElement));
        private readonly Func<TSetupElement, TValue> m_getValue;
        private readonly ComparisonKind m_comparison;
        private readonly string m_message;

        public ComparableToValidator(Func<TSetupElement, TValue> getValue, ComparisonKind comparison, string message)
        {
            // Null and empty messages both throw ArgumentNullException.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            m_getValue = getValue;
            m_message = message;
            m_comparison = comparison;
        }

        public override ValidationResult Validate(TSetupElement parent, TValue value)
        {
            bool valid;
            var otherValue = m_getValue(parent);
            // Sign of the value relative to the bound; for example, value 7 against bound 3 gives
            // a positive result, which passes StrictlyGreaterThan and fails LessThanOrEqualTo. A
            // null reference value throws here.
            var nativeComparison = value.CompareTo(otherValue);
            switch (m_comparison)
            {
                case ComparisonKind.EqualTo:
                    valid = nativeComparison == 0;
                    break;

                case ComparisonKind.GreaterThanOrEqualTo:
                    valid = nativeComparison >= 0;
                    break;

                case ComparisonKind.LessThanOrEqualTo:
                    valid = nativeComparison <= 0;
                    break;

                case ComparisonKind.NotEqualTo:
                    valid = nativeComparison != 0;
                    break;

                case ComparisonKind.StrictlyGreaterThan:
                    valid = nativeComparison > 0;
                    break;

                case ComparisonKind.StrictlyLessThan:
                    valid = nativeComparison < 0;
                    break;

                default:
                    throw new UnexpectedEnumValueException("m_comparison", (int)m_comparison, typeof(ComparisonKind));
            }

            ValidationResult res = null;
            if (!valid)
            {
                res = new ValidationResult(
                    s_dataIsSetupElement ? value as SetupElement : parent,
                    string.Format(CultureInfo.CurrentCulture, m_message, otherValue),
                    ValidationSeverity.Error);
            }

            return res;
        }
    }
}
