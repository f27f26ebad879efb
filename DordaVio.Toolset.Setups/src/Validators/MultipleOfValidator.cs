/*
 * Reports an Error against the parent when a value, converted to an integer with invariant
 * formatting, is not a multiple of a divisor that was converted to UInt32 at construction.
 */
namespace DordaVio.Toolset.Setups.Validators
{
    using System;
    using System.Globalization;

    using DordaVio.Toolset.Setups;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class MultipleOfValidator<TValue, TSetupElement> : ValueValidator<TValue, TSetupElement>
        where TValue : IConvertible
        where TSetupElement : SetupElement
    {
        private readonly string m_message;
        private readonly UInt32 m_value;

        public MultipleOfValidator(TValue value, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            m_message = message;

            m_value = value.ToUInt32(NumberFormatInfo.InvariantInfo);
        }

        public override ValidationResult Validate(TSetupElement parent, TValue value)
        {
            ValidationResult res = null;
            // The int dividend and uint divisor both widen to long, which keeps signs: 10 % 4 = 2
            // fails, and -8 % 4 = 0 passes. A zero divisor throws DivideByZeroException.
            if (value.ToInt32(NumberFormatInfo.InvariantInfo) % m_value != 0)
            {
                res = new ValidationResult(parent, m_message, ValidationSeverity.Error);
            }

            return res;
        }
    }
}
