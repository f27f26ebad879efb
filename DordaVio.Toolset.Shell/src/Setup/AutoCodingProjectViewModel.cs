namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using DordaVio.Toolset.Metadata;

    public class AutoCodingProjectViewModel
    {
        /// <summary>
        /// Filled only in the constructor and returned as-is by
        /// ChangeAutoCodingMetadataKeyViewModels.
        /// </summary>
        private readonly Collection<ChangeAutoCodingMetadataKeyViewModel> m_changeAutoCodingMetadataKeyViewModels = new Collection<ChangeAutoCodingMetadataKeyViewModel>();

        internal AutoCodingProjectViewModel(MetadataKey currentKey, MetadataKey potentialBaseKey, IGrouping<string, AutoCodingKey> projectGroup, Version minimumToolsetVersion, bool automaticallyUpdateMetadata)
        {
            if (currentKey == null) throw new ArgumentNullException(nameof(currentKey));
            if (minimumToolsetVersion == null) throw new ArgumentNullException(nameof(minimumToolsetVersion));
            if (projectGroup == null) throw new ArgumentNullException(nameof(projectGroup));
            if (minimumToolsetVersion == null) throw new ArgumentNullException(nameof(minimumToolsetVersion));

            ProjectName = projectGroup.Key;

            // IsNullKey reads ProjectName, so ProjectName has to be assigned before this check.
            if (!IsNullKey)
            {
                // Build the view model tree
                foreach (var autoCodingKey in projectGroup.OrderByDescending(k => k.ModelVersion))
                {
                    // Only the major part differs from the base key's assembly version:
                    // CombineMetadataAndModelVersion merges the base major with the key's model
                    // major, and minor, build and revision are copied unchanged.
                    Version transformedAssemblyVersion = new Version(
                        MetadataKey.CombineMetadataAndModelVersion(potentialBaseKey.AssemblyVersion.Major, autoCodingKey.ModelVersion.Major),
                        potentialBaseKey.AssemblyVersion.Minor,
                        potentialBaseKey.AssemblyVersion.Build,
                        potentialBaseKey.AssemblyVersion.Revision);

                    // Each target keeps the key's own metafile name, so every version in the group
                    // yields its own change entry.
                    MetadataKey targetKey = new MetadataKey(autoCodingKey.MetafileName, transformedAssemblyVersion);

                    m_changeAutoCodingMetadataKeyViewModels.Add(new ChangeAutoCodingMetadataKeyViewModel(
                        currentKey,
                        targetKey,
                        minimumToolsetVersion,
                        automaticallyUpdateMetadata));
                }
            }
        }

        public string ProjectName { get; private set; }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// True when the project name equals the null auto-coding project name resource; such a
        /// project never gets child view models.
        /// </summary>
        public bool IsNullKey
        {
            get
            {
                return this.ProjectName == MetadataResources.CreateSetup_NullAutoCodingKeyProjectName;
            }
        }

        public Collection<ChangeAutoCodingMetadataKeyViewModel> ChangeAutoCodingMetadataKeyViewModels
        {
            get
            {
                return m_changeAutoCodingMetadataKeyViewModels;
            }
        }
    }
}
