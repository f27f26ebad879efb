namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Describes a validation issue identified during a validation operation
    /// </summary>
    public class ValidationIssue
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="severity"><see cref="Severity"/></param>
        /// <param name="information"><see cref="Information"/></param>
        public ValidationIssue(ValidationSeverity severity, string information)
        {
            Severity = severity;
            Information = information;
        }

        /// <summary>
        /// The issue severity
        /// </summary>
        public ValidationSeverity Severity { get; private set; }

        /// <summary>
        /// Denotes whether the validation operation failed due to this issue (semantic sugar)
        /// </summary>
        public bool Failure
        {
            get
            {
                // Warnings and any other severity do not count as failures; only Error and
                // Critical do.
                return (Severity == ValidationSeverity.Error ||
                    Severity == ValidationSeverity.Critical);
            }
        }

        /// <summary>
        /// A string describing the issue
        /// </summary>
        public string Information { get; private set; }
    }
}
