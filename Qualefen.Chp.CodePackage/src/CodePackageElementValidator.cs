/*
 * Base for the element validators. Validate stores the caller's context and then runs the
 * subclass's OnValidate. Its helpers append a ValidationIssue tagged with a severity to that
 * context's Issues. Nested validators given the same context add to the same list.
 */
namespace Qualefen.Chp.CodePackage
{
  public abstract class CodePackageElementValidator
  {
    #region Fields

    private ValidationContext m_validationContext;

    #endregion Fields



    #region Protected   Methods

    protected abstract void OnValidate(ValidationContext context);

    #endregion Protected   Methods



    #region Public      Methods

    public void Validate(ValidationContext context)
    {
      // This must come before OnValidate, because AddIssue reads this field; calling a helper
      // before any Validate call dereferences null.
      m_validationContext = context;
      OnValidate(context);
    }

    #endregion Public      Methods



    #region Protected   Methods

    protected void AddCriticalIssue(string information)
    {
      AddIssue(ValidationSeverity.Critical, information);
    }

    protected void AddErrorIssue(string information)
    {
      AddIssue(ValidationSeverity.Error, information);
    }

    protected void AddWarningIssue(string information)
    {
      AddIssue(ValidationSeverity.Warning, information);
    }

    protected void AddInformationalIssue(string information)
    {
      AddIssue(ValidationSeverity.Informational, information);
    }

    #endregion Protected   Methods



    #region Private     Methods

    private void AddIssue(ValidationSeverity severity, string information)
    {
      m_validationContext.Issues.Add(new ValidationIssue(severity, information));
    }

    #endregion Private     Methods
  }
}
