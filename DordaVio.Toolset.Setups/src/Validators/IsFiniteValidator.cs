/*
 * Reports an Error against the parent when a double is NaN and returns null otherwise; only the
 * NaN test is applied, so positive and negative infinity both yield null.
 */
namespace DordaVio.Toolset.Setups.Validators
{
    using System;

    using DordaVio.Toolset.Setups;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class IsFiniteValidator<TSetupElement> : ValueValidator<double, TSetupElement>
        where TSetupElement : SetupElement
    {
        private readonly string m_message;

        public IsFiniteValidator(string message)
        {
            // Null and empty messages both throw ArgumentNullException.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            m_message = message;
        }

        public override ValidationResult Validate(TSetupElement parent, double value)
        {
            ValidationResult res = null;
            if (double.IsNaN(value))
            {
                res = new ValidationResult(parent, m_message, ValidationSeverity.Error);
            }

            return res;
        }
    }
}
