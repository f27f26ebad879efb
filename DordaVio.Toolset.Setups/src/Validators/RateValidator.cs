using System;
using System.Globalization;
using System.Linq;

namespace DordaVio.Toolset.Setups.Validators
{
    /// <summary>
    /// Represents a rate validator.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class RateValidator<TSetupElement> : ValueValidator<Int32, TSetupElement>
        where TSetupElement : SetupElement
    {
        #region Fields
        /// <summary>
        /// Flags that admit 0 or Int32.MaxValue as valid rates in addition to the device's system
        /// rates.
        /// </summary>
        private readonly RateValidationAdditionalRates m_additionalRates;
        #endregion // Fields

        #region Constructors
        /// <summary>
        /// Instantiates a new <see cref="RateValidator{TSetupElement}" />.
        /// </summary>
        public RateValidator(RateValidationAdditionalRates additionalRates)
        {
            m_additionalRates = additionalRates;
        }
        #endregion // Constructors

        /// <summary>
        /// Executes a validation of the <paramref name="value" />.
        /// </summary>
        /// <param name="parent">The setup element with which to associate validation result issues.</param>
        /// <param name="value">The value to validate.</param>
        /// <returns>The <see cref="ValidationResult" />s resulting from the validation 
        /// (possibly <c>null</c>).</returns>
        public override ValidationResult Validate(TSetupElement parent, Int32 value)
        {
            ValidationResult result = null;

            // && binds tighter than ||, so this reads (Off flag set and value is 0) or (Maximum
            // flag set and value is Int32.MaxValue); with neither flag, only system rates pass.
            Boolean valid = (m_additionalRates & RateValidationAdditionalRates.Off) == RateValidationAdditionalRates.Off &&
                 value == 0 || (m_additionalRates & RateValidationAdditionalRates.Maximum) ==
                     RateValidationAdditionalRates.Maximum && value == Int32.MaxValue;

            if (!valid)
            {
                // Checked only when the flags did not already accept the value; requires parent
                // with a setup and device parameters.
                valid = parent.Setup.DeviceParameters.SystemRates.Any(rate => rate == value);
            }

            if (!valid)
            {
                // A null result means the value passed; callers must treat null as success.
                result = new ValidationResult(parent,
                    String.Format(CultureInfo.CurrentCulture, ValidatorsResources.RateNotSupportedError, value),
                    ValidationSeverity.Error);
            }

            return result;
        }
    }
}
