namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Provides a mechanism for validating Metadata elements
    /// </summary>
    public class MetadataFileValidator : CodePackageElementValidator
    {
        private IMetadataFile m_metadataFile;

        /// <summary>
        /// Create a MetadataFile validator
        /// </summary>
        /// <param name="metadataFile">MetadataFile to validate</param>
        public MetadataFileValidator(IMetadataFile metadataFile)
        {
            m_metadataFile = metadataFile;
        }

        /// <summary>
        /// Derived class implementation of the element specific validation algorithm,
        /// populating the ValidationContext element with the results
        /// </summary>
        /// <param name="context"></param>
        protected override void OnValidate(ValidationContext context)
        {
            // A null or empty path is critical; the manifest validator handles the case of a
            // missing element itself.
            if (string.IsNullOrEmpty(m_metadataFile.Path))
            {
                AddCriticalIssue(Properties.Resources.MetadataFilePathIsEmpty);
            }
        }
    }
}
