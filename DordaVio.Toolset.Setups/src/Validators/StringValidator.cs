using System;
using System.Globalization;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace DordaVio.Toolset.Setups.Validators
{
    /// <summary>
    /// Represents a string validator.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class StringValidator<TSetupElement> : ValueValidator<String, TSetupElement>
        where TSetupElement : SetupElement
    {
        #region Fields
        private readonly Regex m_regex;
        private readonly String m_failMessage;
        /// <summary>
        /// Lazily computed on first failure and cached; null means not yet checked.
        /// </summary>
        private Boolean? m_applyFormattingToFailMessage;
        #endregion // Fields

        #region Constructors
        /// <summary>
        /// Instantiates a new <see cref="StringValidator{TSetupElement}" />.
        /// </summary>
        /// <param name="pattern">The pattern. May not be <c>null</c>.</param>
        /// <param name="failMessage">The fail message. May not be <c>null</c>.</param>
        public StringValidator([NotNull] String pattern, [NotNull] String failMessage)
        {
            // An empty pattern is rejected along with null.
            if (String.IsNullOrEmpty(pattern)) throw new ArgumentNullException("pattern");
            if (String.IsNullOrEmpty(failMessage)) throw new ArgumentNullException("failMessage");

            // CultureInvariant keeps case-insensitive matching, if the pattern turns it on,
            // independent of the current culture.
            m_regex = new Regex(pattern, RegexOptions.CultureInvariant);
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

            if (value != null)
            {
                Match match = m_regex.Match(value);
                if (match.Success)
                {
                    // Match finds the first match anywhere, so a partial hit like "ab1" against
                    // "[a-z]+" matches only "ab" and still fails; only a first match spanning the
                    // whole string passes.
                    if (match.Length != value.Length)
                    {
                        result = new ValidationResult(parent, GenerateFailureMessage(value), ValidationSeverity.Error);
                    }
                }
                else
                {
                    result = new ValidationResult(parent, GenerateFailureMessage(value), ValidationSeverity.Error);
                }
            }
            else
            {
                // Null gets its own message instead of the caller's, because the caller's message
                // may format the value.
                result = new ValidationResult(parent, ValidatorsResources.AttemptedValidationOfNullString,
                    ValidationSeverity.Error);
            }


            return result;
        }

        private String GenerateFailureMessage(String value)
        {
            if (!m_applyFormattingToFailMessage.HasValue)
            {
                // Only a literal "{0}" enables formatting; a message with "{1}" alone is returned
                // as is, and one with "{0}" plus other braces can throw in String.Format.
                m_applyFormattingToFailMessage = m_failMessage.Contains("{0}");
            }

            return m_applyFormattingToFailMessage.Value ?
                String.Format(CultureInfo.CurrentCulture, m_failMessage, value) : m_failMessage;
        }
    }
}
