/*
 * Checks a value against a fixed bound given at construction, using one of six ComparisonKind
 * relations. It returns an Error ValidationResult when the relation fails and null when it holds,
 * and the bound fills the message's {0} placeholder.
 */
namespace DordaVio.Toolset.Setups.Validators
{
    using System;
    using System.Globalization;

    using DordaVio.Toolset.Setups;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ComparableValidator<TValue, TSetupElement> : ValueValidator<TValue, TSetupElement>
        where TValue : IComparable<TValue>
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// Computed once per closed generic type, and true only when TValue strictly derives from
        /// SetupElement, so failures point at the value rather than the parent.
        /// </summary>
        private static readonly bool s_dataIsSetupElement = typeof(TValue).IsSubclassOf(typeof(SetupElement));
        private readonly TValue m_value;
        private readonly ComparisonKind m_comparison;
        private readonly string m_message;

        public ComparableValidator(TValue value, ComparisonKind comparison, string message)
        {
            // An empty message is rejected with ArgumentNullException just as null is.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            m_value = value;
            m_message = message;
            m_comparison = comparison;
        }

        public override ValidationResult Validate(TSetupElement parent, TValue value)
        {
            bool valid;
            // For example, with bound 10 and EqualTo, value 10 gives 0 and passes, while value 12
            // gives a positive result and fails.
            var nativeComparison = value.CompareTo(m_value);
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
                    // Reached only for a ComparisonKind outside the six handled members, such as
                    // an integer cast to the enum.
                    throw new UnexpectedEnumValueException("m_comparison", (int)m_comparison, typeof(ComparisonKind));
            }

            ValidationResult res = null;
            if (!valid)
            {
                res = new ValidationResult(
                    s_dataIsSetupElement ? value as SetupElement : parent,
                    string.Format(CultureInfo.CurrentCulture, m_message, m_value),
                    ValidationSeverity.Error);
            }

            return res;
        }
    }
}
