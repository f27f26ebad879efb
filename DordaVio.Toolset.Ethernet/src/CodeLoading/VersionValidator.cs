/*
 * Checks a Version element's attributes. At least one of Description, Number or MatchPattern must
 * be set. Number and MatchPattern cannot both be set, a Number must pass VersionStringValidator,
 * and a MatchPattern needs a Description. Every problem is critical, and the given name labels
 * each message.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;

    using DordaVio.DataAccess;

    public class VersionValidator : CodePackageElementValidator
    {
        private Version m_version;

        private string m_name;

        public VersionValidator(Version version, string name)
        {
            m_version = version;
            m_name = name;
        }

        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Version")]
        protected override void OnValidate(ValidationContext context)
        {
            // Version element cannot have empty Version.Number and Version.MatchPattern,
            // it must have one, either a number (for a static version) or a MatchPattern (to
            // extract the version from the text embedded in the code.
            bool hasDescription = !string.IsNullOrEmpty(m_version.Description);
            // An empty string counts as unset, the same as null.
            bool hasNumber = !string.IsNullOrEmpty(m_version.Number);
            bool hasPattern = !string.IsNullOrEmpty(m_version.MatchPattern);

            // Applies only when all three are unset; Description alone, for example, passes every
            // check.
            if (!hasDescription && !hasNumber && !hasPattern)
            {
                var message = string.Format(
                    CultureInfo.CurrentCulture, 
                    "CodeFile with DisplayName \"{0}\": None of Description, Number or MatchPattern Version attributes are set.",
                    m_name);
                this.AddCriticalIssue(message);
            }
            else
            {
                // Number takes precedence: Number with Description is checked only as a version
                // string, and a Description is not required.
                if (hasNumber)
                {
                    if (hasPattern)
                    {
                        var message = string.Format(
                            CultureInfo.CurrentCulture, 
                            "CodeFile with DisplayName \"{0}\": Number and MatchPattern Version attributes cannot both be set.",
                            m_name);
                        this.AddCriticalIssue(message);
                    }
                    else
                    {
                        // For example, Number "1.2" is checked here, and any parse problem is
                        // reported with the validator's Error text.
                        var version = new VersionStringValidator(m_version.Number);
                        if (!version.Success)
                        {
                            var message = string.Format(
                                CultureInfo.CurrentCulture, 
                                "CodeFile with DisplayName \"{0}\": Number Version attribute contains errors: {1}",
                                m_name,
                                version.Error);
                            this.AddCriticalIssue(message);
                        }
                    }
                }
                else if (hasPattern && !hasDescription)
                {
                    var message = string.Format(
                        CultureInfo.CurrentCulture, 
                        "CodeFile with DisplayName \"{0}\": Description Version attribute must also be set when using MatchPattern.",
                        m_name);
                    this.AddCriticalIssue(message);
                }
            }
        }
    }
}
