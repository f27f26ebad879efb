/*
 * Flags a dependency whose Name is null or empty as one critical issue. DependenciesValidator
 * creates one of these for every dependency in a Dependencies collection.
 */
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
  public class DependencyValidator : CodePackageElementValidator
  {
    readonly Dependency m_dependency;
    readonly CodeFile m_codeFile;

    public DependencyValidator(Dependency dependency, CodeFile codeFile)
    {
      m_dependency = dependency;
      m_codeFile = codeFile;
    }

    protected override void OnValidate(ValidationContext context)
    {
      // A whitespace-only name is not caught here. A null code file gives an empty display name in
      // the message.
      if (string.IsNullOrEmpty(m_dependency.Name))
      {
        string message = string.Format(CultureInfo.CurrentCulture, "CodeFile with DisplayName\"{0}\" contains a dependency with an empty Name property.", m_codeFile != null ? m_codeFile.DisplayName : string.Empty);
        AddCriticalIssue(message);
      }
    }
  }
}
