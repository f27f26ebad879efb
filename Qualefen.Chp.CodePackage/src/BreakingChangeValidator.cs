/*
 * Checks a breaking change and adds one critical issue for each failed rule: the version string is
 * empty, the version string is not in System.Version format, or the message is empty.
 */
using System;
using System.Globalization;


namespace Qualefen.Chp.CodePackage
{
  public class BreakingChangeValidator : CodePackageElementValidator
  {
    #region Fields

    private readonly IBreakingChange        m_breakingChange;

    #endregion Fields



    #region Construction

    public BreakingChangeValidator(IBreakingChange breakingChange)
    {
      m_breakingChange    = breakingChange;
    }

    #endregion Construction



    #region Protected   Methods

    protected override void OnValidate(ValidationContext context)
    {
      // Checking does not stop after this issue, so the checks below still run on the same empty
      // string.
      if (string.IsNullOrEmpty(m_breakingChange.VersionString))
      {
        AddCriticalIssue(Properties.Resources.VersionIsEmpty);
      }

      System.Version version;

      // A null or empty string also fails TryParse, so an empty version yields two critical
      // issues: empty, and wrong format.
      if (!System.Version.TryParse(m_breakingChange.VersionString, out version))
      {
        AddCriticalIssue(string.Format(CultureInfo.CurrentCulture,
                                       Properties.Resources.VersionNotInCorrectFormat, m_breakingChange.VersionString));
      }

      if (string.IsNullOrEmpty(m_breakingChange.Message))
      {
        AddCriticalIssue(Properties.Resources.MessageIsEmpty);
      }
    }

    #endregion Protected   Methods
  }
}
