using DordaVio.Toolset.Metadata;
using System;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Base class for a metadata version view model.
    /// </summary>
    public class BaseMetadataVersionViewModel
    {
        #region Constructor(s)

        /// <summary>
        /// Initialises a new instance of the <see cref="BaseMetadataVersionViewModel"/> class.
        /// </summary>
        /// <param name="metadataKey">The metadata key.</param>
        /// <param name="automaticallyUpdateMetadata">A boolean value indicating whether this metadata version has been configured to automatically update metadata.</param>
        /// <param name="preReleaseTag">The pre-release tag for this metadata version, or Null if the metadata version is not pre-release.</param>
        public BaseMetadataVersionViewModel(MetadataKey metadataKey, bool automaticallyUpdateMetadata, string preReleaseTag)
        {
            // The key is required. The pre-release tag may be null, which means the version is not
            // pre-release.
            if (metadataKey is null)
            {
                throw new ArgumentNullException(nameof(metadataKey));
            }

            MetadataKey = metadataKey;
            AutomaticallyUpdateMetadata = automaticallyUpdateMetadata;
            // All values are fixed at construction and expose no change notification, so a changed
            // version needs a new instance.
            PreReleaseTag = preReleaseTag;
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the metadata key corresponding to this version.
        /// </summary>
        public MetadataKey MetadataKey { get; }

        /// <summary>
        /// Gets a value indicating whether this metadata version has been configured to automatically update metadata.
        /// </summary>
        public bool AutomaticallyUpdateMetadata { get; }

        /// <summary>
        /// Gets a value indicating the pre-release tag for this metadata version, or Null if the metadata version is not pre-release.
        /// </summary>
        public string PreReleaseTag { get; }

        #endregion
    }
}
