/*
 * Validates a code file's component list. Duplicate names are reported together in one critical
 * issue, and then every component is validated on its own with the same context. Nothing is
 * checked when the list is null or empty.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    public class ComponentsValidator : CodePackageElementValidator
    {
        private Components m_components;

        private CodeFile m_codeFile;

        public ComponentsValidator(Components components, CodeFile codeFile)
        {
            m_components = components;
            m_codeFile = codeFile;
        }

        protected override void OnValidate(ValidationContext context)
        {
            if (m_components.Content != null && m_components.Content.Any())
            {
                // Groups by Name with ordinary string equality, keeps groups with more than one
                // member, and flattens them. Names A, B, A give two entries for A; two null names
                // also form a group.
                var duplicates = from duplicate 
                                 in (from component in m_components.Content
                                     group component by component.Name into groupedComponents
                                     where groupedComponents.Count() > 1
                                     select groupedComponents)
                                 from component in duplicate
                                 select component;

                // The query is deferred, so it is evaluated once by Any and again by the foreach
                // below.
                if (duplicates.Any())
                {
                    var headerMessage = string.Format(
                        CultureInfo.CurrentCulture, 
                        "CodeFile with DisplayName \"{0}\" contains duplicate Components:",
                        m_codeFile != null ? m_codeFile.DisplayName : string.Empty);
                    // Each entry is followed by a line break, and the first one begins right after
                    // the header text.
                    var message = new StringBuilder(headerMessage);
                    foreach (var duplicate in duplicates)
                    {
                        message.AppendLine(
                            string.Format(
                                CultureInfo.CurrentCulture, 
                                " - Component.Name=\"{0}\"",
                                duplicate.Name));
                    }

                    this.AddCriticalIssue(message.ToString());
                }

                // Runs even when duplicates were found, so each component also gets its own name
                // and version checks.
                foreach (var component in m_components.Content)
                {
                    var validator = new ComponentValidator(component, m_codeFile);
                    validator.Validate(context);
                }
            }
        }
    }
}
