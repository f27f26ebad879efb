/*
 * Validates one CodeFile and reports every problem as critical. Version and Components are
 * validated by child validators that share the same context, so their issues land in one list.
 * Messages other than the empty-name one are prefixed with the file's display name by FormatError.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.Globalization;

    using DordaVio.Toolset.Ethernet.Properties;

    public class CodeFileValidator : CodePackageElementValidator
    {
        private CodeFile m_codeFile;

        public CodeFileValidator(CodeFile codeFile)
        {
            m_codeFile = codeFile;
        }

        protected override void OnValidate(ValidationContext context)
        {
            // Not passed through FormatError, since there is no display name to prefix.
            if (string.IsNullOrEmpty(m_codeFile.DisplayName))
            {
                this.AddCriticalIssue(Resources.DisplayNameIsEmpty);
            }

            if (string.IsNullOrEmpty(m_codeFile.Path))
            {
                this.AddCriticalIssue(FormatError(Resources.PathIsEmpty));
            }

            if (string.IsNullOrEmpty(m_codeFile.Section))
            {
                this.AddCriticalIssue(FormatError(Resources.SectionIsEmpty));
            }

            // A Version element is required for every code file; only when it is present are its
            // attributes checked.
            if (m_codeFile.Version != null)
            {
                new VersionValidator(m_codeFile.Version, m_codeFile.DisplayName).Validate(context);
            }
            else
            {
                this.AddCriticalIssue(FormatError(Resources.NoVersionElementFound));
            }

            // The port is allowed only with an ancillary device: AncillaryDevice empty and Port 5
            // gives an issue, while Port 0 passes.
            if (string.IsNullOrEmpty(m_codeFile.AncillaryDevice) && m_codeFile.Port != 0)
            {
                this.AddCriticalIssue(FormatError(Resources.PortForAncillaryOnly));
            }

            if (m_codeFile.Components != null)
            {
                new ComponentsValidator(m_codeFile.Components, m_codeFile).Validate(context);
            }
        }

        /// <summary>
        /// DisplayName "Main" and message "X" give CodeFile "Main": X; an empty name gives
        /// CodeFile: X.
        /// </summary>
        private string FormatError(string message)
        {
            string ret = null;
            if (!string.IsNullOrEmpty(m_codeFile.DisplayName))
            {
                ret = string.Format(CultureInfo.CurrentCulture, "CodeFile \"{0}\": {1}", m_codeFile.DisplayName, message);
            }
            else
            {
                ret = string.Format(CultureInfo.CurrentCulture, "CodeFile: {0}", message);
            }

            return ret;
        }
    }
}
