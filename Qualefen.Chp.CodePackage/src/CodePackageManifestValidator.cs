using System;
using System.Globalization;
using System.Linq;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Provides a mechanism for validating CodePackageManifest elements
    /// </summary>
    public class CodePackageManifestValidator : CodePackageElementValidator
    {
        /// <summary>
        /// Set once in the constructor; every check in OnValidate reads the manifest's computed
        /// properties, so each call rebuilds the code and PC file lists from Content.
        /// </summary>
        private readonly CodePackageManifest m_manifest;

        /// <summary>
        /// The minimum version of the tool required to process the .CHPPACK
        /// </summary>
        static readonly System.Version s_minimumToolsetVersionForAdvancedProperties = new System.Version(4, 7);
        /// <summary>
        /// PC files are only accepted, and the metadata file only required, when the minimum
        /// toolset version is below this value or at least it, as the branch further down shows.
        /// </summary>
        static readonly System.Version s_minimumToolsetVersionForPCFiles = new System.Version(8, 0);
        /// <summary>
        /// Threshold for the send-timeout warning, compared against SendTimeoutSeconds after
        /// converting to seconds: 10 minutes gives 600 seconds.
        /// </summary>
        private const int s_timeoutWarningThresholdMinutes = 10;
        private const string s_codeSection = "CODE";

        /// <summary>
        /// Create a manifest validator that performs validation when <see cref="Validate"/> is called.
        /// </summary>
        /// <param name="manifest">CodePackageManifest to validate</param>
        public CodePackageManifestValidator(CodePackageManifest manifest)
        {
            m_manifest = manifest;
        }

        /// <summary>
        /// Run all validations and return the context with any identified <see cref="ValidationIssue"/>'s
        /// </summary>
        /// <returns></returns>
        public ValidationContext Validate()
        {
            // A fresh context per call, so issues from an earlier run are never carried into this
            // one.
            ValidationContext context = new ValidationContext();

            // The base class Validate drives OnValidate; the returned context holds every issue
            // added, including those from nested validators.
            Validate(context);
            return context;
        }

        /// <summary>
        /// Derived class implementation of the element specific validation algorithm,
        /// populating the ValidationContext element with the results
        /// </summary>
        /// <param name="context"></param>
        protected override void OnValidate(ValidationContext context)
        {
            // Validate the title field
            if (string.IsNullOrEmpty(m_manifest.Title))
            {
                // Warning only - Don't make it a critical error
                AddWarningIssue(Properties.Resources.ManifestTitleIsEmpty);
            }

            // Validate the description field
            if (string.IsNullOrEmpty(m_manifest.Description))
            {
                // Warning only - Don't make it a critical error
                AddWarningIssue(Properties.Resources.ManifestDescriptionIsEmpty);
            }

            // Validate the minimum version field
            System.Version minimumToolsetVersion;
            // A missing or unparsable version is an error, and the whole toolset-dependent block
            // below is skipped, including the PC file and metadata checks.
            if (!System.Version.TryParse(m_manifest.MinimumToolsetVersion, out minimumToolsetVersion))
            {
                // When parsing fails minimumToolsetVersion stays null, and that null is still
                // passed to each CodeFileValidator further down.
                AddErrorIssue(Properties.Resources.ManifestMinToolsetVersionIsEmpty);
            }
            else
            {
                // Check if the minimum version is set up correctly
                VersionStringValidator validator = new VersionStringValidator(m_manifest.MinimumToolsetVersion);
                // TryParse and VersionStringValidator both go through System.Version parsing, so
                // this branch is normally taken once TryParse has succeeded.
                if (validator.Success)
                {
                    // Is the minimum toolset version at least 4.7?
                    if (minimumToolsetVersion >= s_minimumToolsetVersionForAdvancedProperties)
                    {
                        // Validate the send-timeout to ensure it's a sensible value
                        if (m_manifest.SendTimeoutSeconds > (s_timeoutWarningThresholdMinutes * 60))
                        {
                            // This is only a warning; a value such as 900 seconds still passes
                            // validation.
                            AddWarningIssue(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ManifestSendTimeoutExceedsXMinutes, s_timeoutWarningThresholdMinutes));
                        }
                    }
                    else
                    {
                        /*
                         * The lower version check is required to ensure that the new RP properties are not set
                         */

                        // Check that the PreSendDisclaimerMessage isn't defined
                        if (!string.IsNullOrEmpty(m_manifest.PreSendDisclaimerMessage))
                        {
                            // ToString(2) prints only major and minor, for example "4.7".
                            string info = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ManifestPropertyXRequiresToolsetVersionY, "PreSendDisclaimerMessage", s_minimumToolsetVersionForAdvancedProperties.ToString(2));
                            // Only the first advanced property found is reported, because the
                            // checks form an else-if chain.
                            AddCriticalIssue(info);
                        }
                        // Check that the SendTimeoutMessage isn't defined
                        else if (!string.IsNullOrEmpty(m_manifest.SendTimeoutMessage))
                        {
                            string info = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ManifestPropertyXRequiresToolsetVersionY, "SendTimeoutMessage", s_minimumToolsetVersionForAdvancedProperties.ToString(2));
                            AddCriticalIssue(info);
                        }
                        // Check that the SendTimeoutSeconds is still set to the default value
                        else if (m_manifest.SendTimeoutSeconds != 0)
                        {
                            // Zero is the default, and per the property documentation it means the
                            // wait is calculated automatically, so any other value needs toolset
                            // 4.7 or later.
                            string info = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ManifestPropertyXRequiresToolsetVersionY, "SendTimeoutSeconds", s_minimumToolsetVersionForAdvancedProperties.ToString(2));
                            AddCriticalIssue(info);
                        }
                    }
                }
                else
                {
                    // Reached only if TryParse and the validator disagree; the validator's Error
                    // text is appended to the issue.
                    string info = string.Format(CultureInfo.CurrentCulture, "CodePackageManifest.MinimumToolsetVersion: {0}", validator.Error);
                    AddCriticalIssue(info);
                }

                // Only code files in the "CODE" section count here. CodeFiles is never null,
                // because the getter always returns a list.
                var hasCodeFiles = m_manifest.CodeFiles.Any(codeFile => codeFile.Section == s_codeSection);
                // The null test is defensive, since the PCFiles getter always returns a list,
                // possibly empty.
                var hasPCFiles = m_manifest.PCFiles != null && m_manifest.PCFiles.Any();

                // Below 8.0 a metadata file is required for code files and PC files are rejected;
                // from 8.0 on the reverse applies, and the metadata file is not checked.
                if (minimumToolsetVersion < s_minimumToolsetVersionForPCFiles)
                {
                    // Validate the meta-data if necessary
                    if (m_manifest.MetadataFile == null)
                    {
                        // A manifest with no CODE-section files needs no metadata file.
                        if (hasCodeFiles)
                        {
                            // A meta-data file must be specified
                            AddCriticalIssue(Properties.Resources.MetadataMustBeSupplied);
                        }
                    }
                    else
                    {
                        // Errors from nested validators are added to the same context as this
                        // validator's.
                        var metadataValidator = new MetadataFileValidator(m_manifest.MetadataFile);
                        metadataValidator.Validate(context);
                    }

                    // Check that the PCFiles have not been set
                    if (hasPCFiles)
                    {
                        AddCriticalIssue(Properties.Resources.PCFilesNotSupported);
                    }
                }
                else
                {
                    // .CHPLINK files must always reference at least one PC file
                    // PC files can be referenced in .CHPPACK files that don't reference .CHPLINK files
                    // even though their content may be ignored
                    // The SDK should allow a .CHPPACK file to be produced that can be consumed by legacy
                    // versions of the SDK, so they are allowed here
                    if (!hasPCFiles)
                    {
                        // If there are code files there must be an useable PC file
                        if (hasCodeFiles)
                        {
                            // At 8.0 or later, at least one PC file is needed only when
                            // CODE-section files exist.
                            AddCriticalIssue(Properties.Resources.ThereMustBeAtLeastOnePCFile);
                        }
                    }
                    else
                    {
                        // Validate the PC files
                        foreach (var pcFile in m_manifest.PCFiles)
                        {
                            // The cast throws if an IPCFile implementation other than PCFile is
                            // present.
                            var pcFileValidator = new PCFileValidator((PCFile)pcFile);
                            pcFileValidator.Validate(context);
                        }
                    }
                } 
            }

            // Run validation on all the CodeFiles 
            if (m_manifest.CodeFiles == null || !m_manifest.CodeFiles.Any())
            {
                // This check runs even when the toolset version fails to parse, so an empty
                // manifest reports both issues.
                AddCriticalIssue(Properties.Resources.ThereMustBeAtLeastOneCodeFile);
            }
            else
            {
                foreach (ICodeFile codeFile in m_manifest.CodeFiles)
                {
                    // The cast throws InvalidCastException for any ICodeFile that is not a
                    // CodeFile.
                    CodeFile codeFileValidationTarget = (CodeFile)codeFile;

                    // The code file validator is given the parsed toolset version, which is null
                    // if parsing failed.
                    CodeFileValidator codeFileValidator = new CodeFileValidator(codeFileValidationTarget, minimumToolsetVersion);
                    codeFileValidator.Validate(context);
                }
            }

            // Validate the breaking change
            if (m_manifest.BreakingChange != null)
            {
                // Only run when a BreakingChange element exists; it is optional.
                BreakingChangeValidator breakingChangeValidator = new BreakingChangeValidator(m_manifest.BreakingChange);
                breakingChangeValidator.Validate(context);
            }
        }
    }
}
