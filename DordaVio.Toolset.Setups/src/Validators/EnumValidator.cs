using System;
using System.Globalization;

namespace DordaVio.Toolset.Setups.Validators
{
    /// <summary>
    /// Validates an enumerated value is defined in its implicit type.
    /// </summary>
    public class EnumValidator<TEnum, TSetupElement> : ValueValidator<TEnum, TSetupElement>
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// Validates the specified value.
        /// </summary>        
        /// <param name="parent">The <see cref="SetupElement"/> being validated.</param>
        /// <param name="value">The value being validated.</param>
        /// <returns>A <see cref="ValidationResult"/> describing the error if the value is not defined and <c>null</c> otherwise.</returns>
        public override ValidationResult Validate(TSetupElement parent, TEnum value)
        {
            ValidationResult result = null;
            // IsDefined checks exact declared values, so combined flag values that are not
            // declared themselves are reported as errors.
            if (!Enum.IsDefined(typeof(TEnum), value))
            {
                result = new ValidationResult(
                    parent,
                    string.Format(CultureInfo.CurrentCulture, ValidatorsResources.EnumNotDefinedError, typeof(TEnum).Name),
                    ValidationSeverity.Error
                    );
            }
            // Null means the value is valid; a result is produced only for an undefined value.
            return result;
        }
    }
}
