using System.Globalization;
using System.Linq;
using System.Text;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Provides a mechanism for validating Dependencies elements
    /// </summary>
    public class DependenciesValidator : CodePackageElementValidator
    {
        /// <summary>
        /// Same structure as ComponentsValidator: duplicate-name check first, then per-item
        /// validation.
        /// </summary>
        private readonly Dependencies m_dependencies;
        private readonly CodeFile m_codeFile;

        /// <summary>
        /// Create a Dependencies validator
        /// </summary>
        /// <param name="dependencies">element to validate</param>
        /// <param name="codeFile">codeFile to which these dependencies relate</param>
        public DependenciesValidator(Dependencies dependencies, CodeFile codeFile)
        {
            m_dependencies = dependencies;
            m_codeFile = codeFile;
        }

        /// <summary>
        /// Derived class implementation of the element specific validation algorithm,
        /// populating the ValidationContext element with the results
        /// </summary>
        /// <param name="context"></param>
        protected override void OnValidate(ValidationContext context)
        {
            // Validate the each of the dependency elements
            if (m_dependencies.Content != null && m_dependencies.Content.Any())
            {
                // Check that no dependencies exist with the same name
                var duplicateDependencies = m_dependencies.Content.GroupBy(d => d.Name).Where(g => g.Count() > 1).SelectMany(g => g);
                if (duplicateDependencies.Any())
                {
                    // The code file may be null here, as in DependencyValidator.
                    string header = string.Format(CultureInfo.CurrentCulture, "CodeFile with DisplayName \"{0}\" contains duplicate Dependencies:", m_codeFile != null ? m_codeFile.DisplayName : string.Empty);
                    StringBuilder messageBuilder = new StringBuilder(header);

                    foreach (var duplicate in duplicateDependencies)
                    {
                        messageBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture, " - Dependency.Name=\"{0}\"", duplicate.Name));
                    }
                    AddCriticalIssue(messageBuilder.ToString());
                }


                // Items are validated even when duplicates have already been reported.
                foreach (Dependency dependency in m_dependencies.Content)
                {
                    DependencyValidator dependencyValidator = new DependencyValidator(dependency, m_codeFile);
                    dependencyValidator.Validate(context);
                }
            }
        }
    }
}
