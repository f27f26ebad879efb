using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Markup;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
  /// <summary>
  /// Dependency class that allows specification of any other .NET assembly to be included in the code package.
  /// </summary>
  public class Dependency
  {
    /// <summary>
    /// Name of the dependency.
    /// </summary>
    public string Name { get; set; }
  }

  /// <summary>
  /// Defines the dependencyCollection collection contents.
  /// </summary>
  public class DependenciesContentsCollection : System.Collections.ObjectModel.Collection<Dependency>
  {
  }

  /// <summary>
  /// Checks a Dependencies element. It reports all duplicate names as one critical issue, then
  /// validates each entry on its own.
  /// </summary>
  public class DependenciesValidator : CodePackageElementValidator
  {
    readonly Dependencies m_dependencies;
    readonly CodeFile m_codeFile;

    public DependenciesValidator(Dependencies dependencies, CodeFile codeFile)
    {
      m_dependencies = dependencies;
      m_codeFile = codeFile;
    }

    protected override void OnValidate(ValidationContext context)
    {
      // A null or empty Content passes without any issue, so no per-dependency checks run either.
      if (m_dependencies.Content != null && m_dependencies.Content.Any())
      {
        // Returns every member of each repeated name, so A, A, B lists A twice. Null names group
        // together and count as duplicates. Matching is case-sensitive.
        IEnumerable<Dependency> duplicateDependencies = from c in m_dependencies.Content
                                                        group c by c.Name into g
                                                        where g.Count() > 1
                                                        from c in g
                                                        select c;
        if (duplicateDependencies.Any())
        {
          string errorMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, "CodeFile with DisplayName \"{0}\" contains duplicate Dependencies:", m_codeFile != null ? m_codeFile.DisplayName : string.Empty);
          StringBuilder errorMessages = new StringBuilder(errorMessage);
          foreach (Dependency dependency in duplicateDependencies)
          {
            errorMessages.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, " - Dependency.Name=\"{0}\"", dependency.Name));                                                     
          }
          AddCriticalIssue(errorMessages.ToString());
        }
        // Runs even after duplicates are found, so one file can collect both a duplicate issue and
        // empty-name issues.
        foreach (Dependency dependency in m_dependencies.Content)
        {
          DependencyValidator validator = new DependencyValidator(dependency, m_codeFile);
          validator.Validate(context);
        }
      }
    }
  }

  /// <summary>
  /// Specifies dependencies that do not reside in the code library package, but are 
  /// needed by the code file when being executed on the host PC.
  /// </summary>
  [ContentProperty("Content")]
  public class Dependencies : ICodeFileContent
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="Dependencies"/> class.
    /// </summary>
    public Dependencies()
    {
      // Starts empty so XAML content items have a collection to add to.
      Content = new DependenciesContentsCollection();
    }

    /// <summary>
    /// Gets or sets a collection of dependencies for Code Loading. Actual type is collection of Dependency.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public DependenciesContentsCollection Content { get; set; }
  }
}
