using System.Globalization;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Provides a mechanism for validating <see cref="Dependency"/> elements
    /// </summary>
    public class DependencyValidator : CodePackageElementValidator
    {
        private readonly Dependency m_dependency;
        private readonly CodeFile m_codeFile;

        /// <summary>
        /// Create a Dependency validator
        /// </summary>
        /// <param name="dependency">element to validate</param>
        /// <param name="codeFile">codeFile to which this dependency relates</param>
        public DependencyValidator(Dependency dependency, CodeFile codeFile)
        {
            m_dependency = dependency;
            m_codeFile = codeFile;
        }

        /// <summary>
        /// Derived class implementation of the element specific validation algorithm,
        /// populating the ValidationContext element with the results
        /// </summary>
        /// <param name="context"></param>
        protected override void OnValidate(ValidationContext context)
        {
            // Validate that the Dependency name has been specified
            if (string.IsNullOrEmpty(m_dependency.Name))
            {
                // The code file may be null, in which case the DisplayName is reported as empty.
                string information = string.Format(CultureInfo.CurrentCulture, "CodeFile with DisplayName\"{0}\" contains a dependency with an empty Name property.", m_codeFile != null ? m_codeFile.DisplayName : null);
                AddCriticalIssue(information);
            }
        }
    }
}
