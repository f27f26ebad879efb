using System.Globalization;
using System.Linq;
using System.Text;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Provides a mechanism for validating Components elements
    /// </summary>
    public class ComponentsValidator : CodePackageElementValidator
    {
        /// <summary>
        /// The code file may be null here; the duplicate message then uses an empty display name.
        /// </summary>
        private Components m_components;
        private CodeFile m_codeFile;

        /// <summary>
        /// Create a Components validator
        /// </summary>
        /// <param name="components">element to validate</param>
        /// <param name="codeFile">codeFile to which these components relate</param>
        public ComponentsValidator(Components components, CodeFile codeFile)
        {
            m_components = components;
            m_codeFile = codeFile;
        }

        /// <summary>
        /// Derived class implementation of the element specific validation algorithm,
        /// populating the ValidationContext element with the results
        /// </summary>
        /// <param name="context"></param>
        protected override void OnValidate(ValidationContext context)
        {
            // An empty or null list produces no issues; having no components is allowed.
            if (m_components.Content != null && m_components.Content.Any())
            {
                // Check that no components exist with the same name
                var duplicateComponents = m_components.Content.GroupBy(c => c.Name).Where(g => g.Count() > 1).SelectMany(g => g);
                // The query is lazy and is enumerated again by the foreach loop below.
                if (duplicateComponents.Any())
                {
                    // The header and the first AppendLine output are on the same line, since the
                    // header is not followed by a newline.
                    string header = string.Format(CultureInfo.CurrentCulture, "CodeFile with DisplayName \"{0}\" contains duplicate Components:", m_codeFile != null ? m_codeFile.DisplayName : string.Empty);
                    StringBuilder messageBuilder = new StringBuilder(header);

                    foreach (var duplicate in duplicateComponents)
                    {
                        messageBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture, " - Component.Name=\"{0}\"", duplicate.Name));
                    }
                    AddCriticalIssue(messageBuilder.ToString());
                }


                // Each component is still validated individually even when duplicates are found.
                foreach (Component component in m_components.Content)
                {
                    ComponentValidator componentValidator = new ComponentValidator(component, m_codeFile);
                    componentValidator.Validate(context);
                }
            }
        }
    }
}
