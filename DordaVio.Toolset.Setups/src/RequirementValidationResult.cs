using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Describes the result of validation for a <see cref="ResourceRequirement"/>.
    /// </summary>
    public class RequirementValidationResult : ValidationResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RequirementValidationResult"/> class with a source, description, severity and the name of the property which was validated.
        /// </summary>
        /// <param name="source">The <see cref="SetupElement"/> which is the source of the validation error.</param>
        /// <param name="description">A description of the problem.</param>
        /// <param name="propertyName">The name of the property that was validated.</param>
        /// <param name="severity">The <see cref="ValidationSeverity"/> of the error.</param>
        /// <exception cref="ArgumentNullException"><paramref name="propertyName"/> is <see langword="null"/>, empty or whitespace.</exception>
        public RequirementValidationResult(SetupElement source, string description, string propertyName, ValidationSeverity severity)
            : base(source, description, severity)
        {
            // Null, empty and whitespace names are all reported as ArgumentNullException.
            if (string.IsNullOrWhiteSpace(propertyName))
                throw new ArgumentNullException(nameof(propertyName));
            Property = propertyName;
        }

        /// <summary>
        /// The property of the <see cref="ResourceRequirement"/> which was invalidated.
        /// </summary>
        public string Property { get; }
    }
}
