/*
 * Reports an Error against the parent when a reference value is null and returns null otherwise.
 */
namespace DordaVio.Toolset.Setups.Validators
{
    using System;

    using DordaVio.Toolset.Setups;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class NonNullValidator<TData, TSetupElement> : ValueValidator<TData, TSetupElement>
        where TData : class
        where TSetupElement : SetupElement
    {
        private readonly string m_message;

        public NonNullValidator(string message)
        {
            // Empty messages are rejected along with null.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException("message");
            }

            m_message = message;
        }

        public override ValidationResult Validate(TSetupElement parent, TData value)
        {
            ValidationResult res = null;
            // ReferenceEquals compares the reference itself, so any Equals override on TData plays
            // no part.
            if (ReferenceEquals(value, null))
            {
                res = new ValidationResult(parent, m_message, ValidationSeverity.Error);
            }

            return res;
        }
    }
}
