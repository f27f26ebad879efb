using System;

namespace DordaVio.Toolset.Setups.Validators
{
    /// <summary>
    /// Validates an enumerated value is defined in its implicit type.
    /// </summary>
    public class EnumValidation<TEnum, TSetupElement> : ValueValidation<TEnum, TSetupElement> where TSetupElement : SetupElement
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="EnumValidation{TEnum, TSetupElement}"/> type.
        /// </summary>
        public EnumValidation()
        {
            // Generic constraints cannot require an enum here, so the check happens at
            // construction and throws for any other type.
            if (!typeof(TEnum).IsEnum)
                throw new NotSupportedException();
            AddValidator(new EnumValidator<TEnum, TSetupElement>());
        }
    }
}
