namespace DordaVio.Toolset.Setups.Validators
{
    using System;

    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Setup validation that ensures that a rate is valid and indicates the correct
    /// value (and potential corrections) if possible.
    /// </summary>
    /// <typeparam name="TSetupElement">Type parameter of the containing setup element.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class RateValidation<TSetupElement> : ValueValidation<int, TSetupElement>
        where TSetupElement : SetupElement
    {
        private readonly RateValidationAdditionalRates m_additionalRates;

        /// <summary>
        /// Initializes a new instance of the <see cref="RateValidation{TSetupElement}"/> class.
        /// </summary>
        /// <param name="additionalRates">The additional rates that can be provided by the instrument.</param>
        public RateValidation(RateValidationAdditionalRates additionalRates)
        {
            // Stored until OnInitialize builds the validator, which then receives these extra
            // rates.
            m_additionalRates = additionalRates;
        }

        /// <inheritdoc/>
        protected override void OnInitialize()
        {
            // Runs during initialization instead of the constructor, so the rate validator is
            // created only when the validation is initialized.
            this.AddValidator(new RateValidator<TSetupElement>(m_additionalRates));
        }
    }
}
