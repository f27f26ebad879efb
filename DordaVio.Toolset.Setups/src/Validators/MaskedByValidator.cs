namespace DordaVio.Toolset.Setups.Validators
{
    using System;

    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Validator that checks wheterh the <see cref="UInt32"/> value falls within a mask that is computed at runtime.
    /// </summary>
    /// <typeparam name="TSetupElement">Type parameter of the parent setup element.</typeparam>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class MaskedByValidator<TSetupElement> : ValueValidator<UInt32, TSetupElement>
        where TSetupElement : SetupElement
    {
        private readonly Func<TSetupElement, uint> m_maskExtractor;
        private readonly string m_message;

        /// <summary>
        /// Initializes a new instance of the <see cref="MaskedByValidator{TSetupElement}"/> class.
        /// </summary>
        /// <param name="maskExtractor">Function delegate that retrieves the mask.</param>
        /// <param name="message">Message to store in the resulting <see cref="ValidationResult"/>.</param>
        /// <exception cref="ArgumentNullException">Thrown if either <paramref name="message"/> or
        /// <paramref name="maskExtractor"/> are <c>null</c>.</exception>
        public MaskedByValidator(Func<TSetupElement, uint> maskExtractor, string message)
        {
            if (maskExtractor == null)
            {
                throw new ArgumentNullException("maskExtractor");
            }

            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            m_maskExtractor = maskExtractor;
            m_message = message;
        }

        /// <inheritdoc/>
        public override ValidationResult Validate(TSetupElement parent, UInt32 value)
        {
            // The mask is read from the parent on every call, so it tracks the current state of
            // the setup.
            var messages = this.m_maskExtractor(parent);
            ValidationResult res = null;

            // Fails when the value has any bit outside the mask, e.g. value 0x5 with mask 0x4
            // keeps 0x4, which differs from 0x5.
            if (value != (value & messages))
            {
                res = new ValidationResult(
                    parent,
                    this.m_message,
                    ValidationSeverity.Error);
            }

            return res;
        }
    }
}
