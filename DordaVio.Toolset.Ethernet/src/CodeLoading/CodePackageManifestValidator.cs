/*
 * Validates a whole manifest and returns the issues in a fresh ValidationContext. Validate creates
 * that context, and OnValidate checks the manifest's own fields before handing each code file and
 * the metadata file to their own validators with the same context. The minimum toolset version
 * decides which send properties may be used. From 4.7 on they are allowed, with a warning for long
 * timeouts; below 4.7, setting any of them is critical. A manifest needs at least one code file,
 * and it needs metadata whenever a code file is in section "CODE".
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.Globalization;
    using System.Linq;

    using DordaVio.Toolset.Ethernet.Properties;

    public class CodePackageManifestValidator : CodePackageElementValidator
    {
        /// <summary>
        /// Compared with System.Version ordering: "4.6.9" is below, while "4.7" and "4.7.0" both
        /// count as at or above, since an unset build number sorts lower.
        /// </summary>
        private static readonly System.Version s_minimumToolsetVersionForAdvancedProperties = new System.Version(4, 7);

        private const int s_timeoutWarningThresholdMinutes = 10;

        private CodePackageManifest m_manifest;

        public CodePackageManifestValidator(CodePackageManifest manifest)
        {
            m_manifest = manifest;
        }

        /// <summary>
        /// A new context per call, so repeated calls never mix issues from earlier runs.
        /// </summary>
        public ValidationContext Validate()
        {
            var context = new ValidationContext();
            base.Validate(context);
            return context;
        }

        protected override void OnValidate(ValidationContext context)
        {
            if (string.IsNullOrEmpty(m_manifest.Title))
            {
                this.AddWarningIssue(Resources.ManifestTitleIsEmpty);
            }

            if (string.IsNullOrEmpty(m_manifest.Description))
            {
                this.AddWarningIssue(Resources.ManifestDescriptionIsEmpty);
            }

            // Missing is an error, while an unparsable value is critical.
            if (string.IsNullOrEmpty(m_manifest.MinimumToolsetVersion))
            {
                this.AddErrorIssue(Resources.ManifestMinToolsetVersionIsEmpty);
            }
            else
            {
                var version = new VersionStringValidator(m_manifest.MinimumToolsetVersion);
                if (version.Success)
                {
                    // Parsing only happens after VersionStringValidator reports success.
                    var parsedVersion = new System.Version(m_manifest.MinimumToolsetVersion);
                    var advancedPropertiesAllowed = parsedVersion >= s_minimumToolsetVersionForAdvancedProperties;
                    if (advancedPropertiesAllowed)
                    {
                        if (m_manifest.SendTimeoutSeconds > s_timeoutWarningThresholdMinutes * 60)
                        {
                            this.AddWarningIssue(
                                string.Format(
                                    CultureInfo.CurrentCulture,
                                    Resources.ManifestSendTimeoutExceedsXMinutes, 
                                    s_timeoutWarningThresholdMinutes));
                        }
                    }
                    else
                    {
                        // This package "requires a version of the tools which is not supported by advanced package properties",
                        // but the package is trying to use them.
                        // Error!
                        if (!String.IsNullOrEmpty(m_manifest.PreSendDisclaimerMessage))
                        {
                            // ToString(2) prints only major and minor, giving "4.7" in the
                            // message.
                            var message = string.Format(
                                CultureInfo.CurrentCulture,
                                Resources.ManifestPropertyXRequiresToolsetVersionY, 
                                "PreSendDisclaimerMessage",
                                s_minimumToolsetVersionForAdvancedProperties.ToString(2));
                            this.AddCriticalIssue(message);
                        }
                        else if (!String.IsNullOrEmpty(m_manifest.SendTimeoutMessage))
                        {
                            var message = string.Format(
                                CultureInfo.CurrentCulture,
                                Resources.ManifestPropertyXRequiresToolsetVersionY,
                                "SendTimeoutMessage",
                                s_minimumToolsetVersionForAdvancedProperties.ToString(2));
                            this.AddCriticalIssue(message);
                        }
                        else if (m_manifest.SendTimeoutSeconds != 0)
                        {
                            var message = string.Format(
                                CultureInfo.CurrentCulture,
                                Resources.ManifestPropertyXRequiresToolsetVersionY,
                                "SendTimeoutSeconds",
                                s_minimumToolsetVersionForAdvancedProperties.ToString(2));
                            this.AddCriticalIssue(message);
                        }
                    }
                }
                else
                {
                    var message = string.Format(
                        CultureInfo.CurrentCulture,
                        "CodePackageManifest.MinimumToolsetVersion: {0}",
                        version.Error);
                    this.AddCriticalIssue(message);
                }
            }

            // Any is false when the manifest has no CodeFiles container, since the getter then
            // returns an empty list.
            if (m_manifest.CodeFiles == null || !m_manifest.CodeFiles.Any())
            {
                this.AddCriticalIssue(Resources.ThereMustBeAtLeastOneCodeFile);
            }
            else
            {
                foreach (var thisCodeFile in m_manifest.CodeFiles)
                {
                    // CodeFileValidator needs the concrete type; each entry comes from a CodeFile
                    // in CodeFiles.Content, so the cast holds.
                    new CodeFileValidator((CodeFile)thisCodeFile).Validate(context);
                }
            }

            if (m_manifest.MetadataFile == null)
            {
                // Ordinal, case-sensitive comparison: Section "CODE" requires metadata, while
                // "code" does not.
                if (m_manifest.CodeFiles.Any(codeFile => codeFile.Section == "CODE"))
                {
                    this.AddCriticalIssue(Resources.MetadataMustBeSupplied);
                }
            }
            else
            {
                new MetadataFileValidator(m_manifest.MetadataFile).Validate(context);
            }
        }
    }
}
