/*
 * Checks one Version element's Description, Number and MatchPattern attributes. At least one must
 * be set, Number and MatchPattern exclude each other, a Number must parse through
 * VersionStringValidator, and a MatchPattern also needs a Description. Each broken rule adds a
 * critical issue that names the element by the name passed in.
 */
using System.Globalization;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Provides a mechanism for validating Version elements
    /// </summary>
    public class VersionValidator : CodePackageElementValidator
    {
        private Version m_version;
        /// <summary>
        /// Used only to fill the DisplayName slot of the messages; ComponentValidator passes the
        /// component's Name here.
        /// </summary>
        private string m_name;

        /// <summary>
        /// Create a Version validator
        /// </summary>
        /// <param name="version">element to validate</param>
        /// <param name="name">name used to identify the element in validation messages</param>
        public VersionValidator(Version version, string name)
        {
            m_version = version;
            m_name = name;
        }

        /// <summary>
        /// Derived class implementation of the element specific validation algorithm,
        /// populating the ValidationContext element with the results
        /// </summary>
        /// <param name="context"></param>
        protected override void OnValidate(ValidationContext context)
        {
            // Empty strings count as unset, just like null.
            bool descriptionIsSet = !string.IsNullOrEmpty(m_version.Description);
            bool numberIsSet = !string.IsNullOrEmpty(m_version.Number);
            bool patternIsSet = !string.IsNullOrEmpty(m_version.MatchPattern);

            // A Description with nothing else set passes without any issue, because only a Number
            // is checked as a version string.
            if (!descriptionIsSet && !numberIsSet && !patternIsSet)
            {
                string information = string.Format(CultureInfo.CurrentCulture, "CodeFile with DisplayName \"{0}\": None of Description, Number or MatchPattern Version attributes are set.", m_name);
                AddCriticalIssue(information);
            }
            else if (numberIsSet)
            {
                // When both are set, only the conflict is reported and the Number is not parsed.
                if (patternIsSet)
                {
                    string information = string.Format(CultureInfo.CurrentCulture, "CodeFile with DisplayName \"{0}\": Number and MatchPattern Version attributes cannot both be set.", m_name);
                    AddCriticalIssue(information);
                }
                else
                {
                    VersionStringValidator validator = new VersionStringValidator(m_version.Number);
                    if (!validator.Success)
                    {
                        string information = string.Format(CultureInfo.CurrentCulture, "CodeFile with DisplayName \"{0}\": Number Version attribute contains errors: {1}", m_name, validator.Error);
                        AddCriticalIssue(information);
                    }
                }
            }
            else if (patternIsSet)
            {
                // This branch is reached only when Number is empty, so a lone MatchPattern, for
                // example, is rejected here.
                if (!descriptionIsSet)
                {
                    string information = string.Format(CultureInfo.CurrentCulture, "CodeFile with DisplayName \"{0}\": Description Version attribute must also be set when using MatchPattern.", m_name);
                    AddCriticalIssue(information);
                }
            }
        }
    }
}
