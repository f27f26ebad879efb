/*
 * Base for the package validators. Validate stores the given context and then calls OnValidate,
 * and the Add*Issue helpers append to the stored context with the matching severity. Child
 * validators are separate instances handed the same context, so a whole tree's issues collect in
 * one list.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using DordaVio.Toolset.Setups;

    public abstract class CodePackageElementValidator
    {
        private ValidationContext m_validationContext;

        protected abstract void OnValidate(ValidationContext context);

        public void Validate(ValidationContext context)
        {
            // Must be stored before OnValidate runs; otherwise AddIssue would dereference a null
            // context.
            m_validationContext = context;
            this.OnValidate(context);
        }

        protected void AddCriticalIssue(string information)
        {
            this.AddIssue(ValidationSeverity.Critical, information);
        }

        protected void AddErrorIssue(string information)
        {
            this.AddIssue(ValidationSeverity.Error, information);
        }

        protected void AddWarningIssue(string information)
        {
            this.AddIssue(ValidationSeverity.Warning, information);
        }

        protected void AddInformationalIssue(string information)
        {
            this.AddIssue(ValidationSeverity.Informational, information);
        }

        private void AddIssue(ValidationSeverity severity, string information)
        {
            m_validationContext.Issues.Add(new ValidationIssue(severity, information));
        }
    }
}
