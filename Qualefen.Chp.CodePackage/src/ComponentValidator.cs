using System;
using System.Globalization;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Provides a mechanism for validating Component elements
    /// </summary>
    public class ComponentValidator : CodePackageElementValidator
    {
        /// <summary>
        /// Only used for its DisplayName in messages; a null code file is reported with an empty
        /// DisplayName.
        /// </summary>
        private Component m_component;
        private CodeFile m_codeFile;

        /// <summary>
        /// Create a component validator
        /// </summary>
        /// <param name="component">element to validate</param>
        /// <param name="codeFile">codeFile to which this component relates</param>
        public ComponentValidator(Component component, CodeFile codeFile)
        {
            m_component = component;
            m_codeFile = codeFile;
        }

        /// <summary>
        /// Derived class implementation of the element specific validation algorithm,
        /// populating the ValidationContext element with the results
        /// </summary>
        /// <param name="context"></param>
        protected override void OnValidate(ValidationContext context)
        {
            // Validate that the Component has a Name
            if (string.IsNullOrEmpty(m_component.Name))
            {
                // Both checks run, so a component with an empty name is still version-checked if
                // it has a Version.
                string information = string.Format(CultureInfo.CurrentCulture, "CodeFile with DisplayName\"{0}\" contains a component with an empty Name property.", m_codeFile != null ? m_codeFile.DisplayName : null);
                AddCriticalIssue(information);
            }

            // Version is optional for a component; only a present element is validated.
            if (m_component.Version != null)
            {
                // Validate the version information
                VersionValidator versionValidator = new VersionValidator(m_component.Version, m_component.Name);
                versionValidator.Validate(context);
            }
        }
    }
}
