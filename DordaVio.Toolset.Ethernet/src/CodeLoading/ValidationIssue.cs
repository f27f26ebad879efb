/*
 * One validation result: a severity and its message, both fixed at construction.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using DordaVio.Toolset.Setups;

    public class ValidationIssue
    {
        public ValidationIssue(ValidationSeverity severity, string information)
        {
            this.Severity = severity;
            this.Information = information;
        }

        public ValidationSeverity Severity
        {
            get;
            private set;
        }

        /// <summary>
        /// True for Error and Critical, false for Warning and Informational; for example, a missing
        /// manifest title is only a warning and does not count as a failure.
        /// </summary>
        public bool Failure
        {
            get
            {
                var failure = this.Severity == ValidationSeverity.Error || this.Severity == ValidationSeverity.Critical;
                return failure;
            }
        }

        public string Information
        {
            get;
            private set;
        }
    }
}
