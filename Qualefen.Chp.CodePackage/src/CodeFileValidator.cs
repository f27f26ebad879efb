using System;



using System.Diagnostics.CodeAnalysis;



using System.Globalization;
using System.IO;
using System.Linq;

namespace Qualefen.Chp.CodePackage
{
  public class CodeFileValidator : CodePackageElementValidator
  {
    #region Fields

    private CodeFile m_codeFile;
    private System.Version m_minimumToolsetVersion;
    /// <summary>
    /// Toolsets at or above 8.0 skip the port-for-ancillary-only rule below.
    /// </summary>
    private System.Version m_minimumToolsetVersionForFPGAUpdatesAndCalToolFiles = new System.Version(8, 0);

    #endregion Fields



    #region Construction

    public CodeFileValidator(CodeFile codeFile,
                             System.Version minimumToolsetVersion)
    {
      m_codeFile = codeFile;
      m_minimumToolsetVersion = minimumToolsetVersion;
    }

    #endregion Construction



    #region Protected   Methods

    /// <summary>
    /// Every check runs and adds its own issue; nothing returns early, so one code file can report
    /// several critical issues.
    /// </summary>
    protected override void OnValidate(ValidationContext context)
    {
      // DisplayName must be attributed
      if (string.IsNullOrEmpty(m_codeFile.DisplayName))
      {
        AddCriticalIssue(Properties.Resources.DisplayNameIsEmpty);
      }

      // Path must be attributed
      if (string.IsNullOrEmpty(m_codeFile.Path))
      {
        AddCriticalIssue(FormatError(Properties.Resources.PathIsEmpty));
      }

      // A code file must have a version content element or the Components list must have a version content element for each component content
      if (m_codeFile.Version != null)
      {
        VersionValidator versionValidator = new VersionValidator(m_codeFile.Version, m_codeFile.DisplayName);
        versionValidator.Validate(context);
      }
      else if ((m_codeFile.Components == null) ||
               (!m_codeFile.Components.Content.Any()) ||
               (m_codeFile.Components.Content.Any(c => (c.Version == null))))
      {
        AddCriticalIssue(FormatError(Properties.Resources.NoVersionElementFound));
      }

      // Validate the components content
      if (m_codeFile.Components != null)
      {
        // Components are validated even when a file-level version exists.
        ComponentsValidator componentsValidator = new ComponentsValidator(m_codeFile.Components, m_codeFile);
        componentsValidator.Validate(context);
      }

      // Validate the dependencies content
      if (m_codeFile.Dependencies != null)
      {
        DependenciesValidator dependenciesValidator = new DependenciesValidator(m_codeFile.Dependencies, m_codeFile);
        dependenciesValidator.Validate(context);
      }

      // Section must be attributed
      if (string.IsNullOrEmpty(m_codeFile.Section))
      {
        AddCriticalIssue(FormatError(Properties.Resources.SectionIsEmpty));
      }

      // Port must only be attributed when AncilliaryDevice is
      if (m_minimumToolsetVersion < m_minimumToolsetVersionForFPGAUpdatesAndCalToolFiles)
      {
        if (string.IsNullOrEmpty(m_codeFile.AncillaryDevice) &&
            m_codeFile.Port != 0)
        {
          AddCriticalIssue(FormatError(Properties.Resources.PortForAncillaryOnly));
        }
      }
    }

    #endregion Protected   Methods



    #region Private     Methods

    /// <summary>
    /// Example: DisplayName "Boot" gives "CodeFile \"Boot\": msg"; an empty name gives "CodeFile:
    /// msg".
    /// </summary>
    private string FormatError(string message)
    {
      // Create a prefix for the message based on whether we know the display name
      string errorMessage;
      if (!string.IsNullOrEmpty(m_codeFile.DisplayName))
      {
        errorMessage = string.Format(CultureInfo.CurrentCulture, "CodeFile \"{0}\": {1}",
                                     m_codeFile.DisplayName, message);
      }
      else
      {
        errorMessage = string.Format(CultureInfo.CurrentCulture, "CodeFile: {0}", message);
      }

      return errorMessage;
    }

    #endregion Private     Methods
  }
}
