/*
 * Validates one component: an empty Name is critical, and a Version, if present, is passed to
 * VersionValidator with the component's Name as its label. The owning CodeFile is used only to
 * name the file in messages.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.Globalization;

    public class ComponentValidator : CodePackageElementValidator
    {
        private Component m_component;

        private CodeFile m_codeFile;

        public ComponentValidator(Component component, CodeFile codeFile)
        {
            m_component = component;
            m_codeFile = codeFile;
        }

        protected override void OnValidate(ValidationContext context)
        {
            if (string.IsNullOrEmpty(m_component.Name))
            {
                var message = string.Format(
                    CultureInfo.CurrentCulture, 
                    "CodeFile with DisplayName\"{0}\" contains a component with an empty Name property.",
                    m_codeFile != null ? m_codeFile.DisplayName : null);
                this.AddCriticalIssue(message);
            }

            if (m_component.Version != null)
            {
                // VersionValidator puts this label where its messages print the display name, so
                // those messages show the component's Name.
                new VersionValidator(m_component.Version, m_component.Name).Validate(context);
            }
        }
    }
}
