using System;

namespace DordaVio.Toolset.Setups.Validators
{
    /// <summary>
    /// Represents a string validator.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class StringNonemptyValidator<TSetupElement> : ValueValidator<String, TSetupElement>
        where TSetupElement : SetupElement
    {
        #region Fields

        /// <summary>
        /// Used unformatted, so any placeholder text in it is shown as written.
        /// </summary>
        private readonly String m_failMessage;
        #endregion // Fields

        #region Constructors
        /// <summary>
        /// Instantiates a new <see cref="StringNonemptyValidator{TSetupElement}" />.
        /// </summary>
        /// <param name="failMessage">The fail message. May not be <c>null</c>.</param>
        public StringNonemptyValidator(String failMessage)
        {
            // An empty message is rejected as well as null, so a failing value always produces
            // readable text.
            if (String.IsNullOrEmpty(failMessage)) throw new ArgumentNullException("failMessage");

            m_failMessage = failMessage;
        }
        #endregion // Constructors

        /// <summary>
        /// Executes a validation of the <paramref name="value" />.
        /// </summary>
        /// <param name="parent">The setup element with which to associate validation result issues.</param>
        /// <param name="value">The value to validate.</param>
        /// <returns>The <see cref="ValidationResult" />s resulting from the validation 
        /// (possibly <c>null</c>).</returns>
        public override ValidationResult Validate(TSetupElement parent, String value)
        {
            ValidationResult result = null;

            // Null and "" fail alike; whitespace-only text such as " " passes.
            if (String.IsNullOrEmpty(value))
            {
                result = new ValidationResult(parent, m_failMessage, ValidationSeverity.Error);
            }

            return result;
        }
    }
}
