using System;
using System.Globalization;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Represents a particular incompatibility between a Pi setup and some Pi components.
    /// </summary>
    class MetadataIncompatibility
    {
        /// <summary>
        /// No argument is validated. Null versions or a null name are stored as given.
        /// </summary>
        public MetadataIncompatibility(
            string metadataName,
            int metadataVersion,
            Version minimumAffectedVersion,
            Version minimumCompatibleVersion,
            string description,
            bool preventsLoading)
        {
            MetadataName = metadataName;
            MetadataVersion = metadataVersion;
            MinimumAffectedVersion = minimumAffectedVersion;
            MinimumCompatibleVersion = minimumCompatibleVersion;
            Description = description;
            PreventsLoading = preventsLoading;
        }

        public string MetadataName { get; private set; }
        public int MetadataVersion { get; private set; }

        /// <summary>
        /// Gets the first (lowest) assembly version that is affected by this incompatibility.
        /// </summary>
        /// <remarks>
        /// The first version is inclusive - that is to say that the first version and all versions between it and the
        /// next version are affected.
        /// </remarks>
        public Version MinimumAffectedVersion { get; private set; }

        /// <summary>
        /// Gets the minimum version that is not affected by this incompatibility.
        /// </summary>
        /// <remarks>
        /// The last version is not inclusive - that is to say that the last version and all versions after it are not
        /// affected by this version of incompatibility.
        /// </remarks>
        public Version MinimumCompatibleVersion { get; private set; }

        /// <summary>
        /// Gets descriptive text that may be shown to the user to explain the incompatibility.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the incompatibility stops a setup becoming loaded. If <c>false</c>,
        /// the incompatibility is considered to be a warning only.
        /// </summary>
        public bool PreventsLoading { get; private set; }

        /// <summary>
        /// Returns a value indicating whether the incompatibility affects a given metadata key.
        /// </summary>
        public bool Affects(MetadataKey key)
        {
            return key.MetafileName == MetadataName && key.MetafileVersion == MetadataVersion &&
                key.AssemblyVersion >= MinimumAffectedVersion && key.AssemblyVersion < MinimumCompatibleVersion;
        }

        /// <summary>
        /// Returns the error message text used to describe this incompatibility.
        /// </summary>
        /// <param name="affectedVersion">The version of the assembly which is incompatible.</param>
        public string GetErrorMessage(Version affectedVersion)
        {
            // Format arguments: {0} metadata name, {1} affected version, {2} description, {3}
            // minimum compatible version.
            return String.Format(CultureInfo.CurrentCulture, 
                SetupResources.Error_IncompatibleMetadataMessage,
                MetadataName,
                affectedVersion,
                Description,
                MinimumCompatibleVersion);
        }

        /// <summary>
        /// Returns the warning message text used to describe this incompatibility.
        /// </summary>
        internal string GetWarningMessage(Version affectedVersion)
        {
            // Uses the same argument order as GetErrorMessage, but with the warning resource.
            return String.Format(CultureInfo.CurrentCulture,
                SetupResources.Warning_IncompatibleMetadataMessage,
                MetadataName,
                affectedVersion,
                Description,
                MinimumCompatibleVersion);
        }
    }
}
