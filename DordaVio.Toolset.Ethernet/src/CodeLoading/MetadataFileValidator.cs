/*
 * Checks a metadata file entry: an empty or null Path is a critical issue, and nothing else is
 * examined.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using DordaVio.Toolset.Ethernet.Properties;

    public class MetadataFileValidator : CodePackageElementValidator
    {
        private IMetadataFile m_metadataFile;

        public MetadataFileValidator(IMetadataFile metadataFile)
        {
            m_metadataFile = metadataFile;
        }

        protected override void OnValidate(ValidationContext context)
        {
            if (string.IsNullOrEmpty(m_metadataFile.Path))
            {
                this.AddCriticalIssue(Resources.MetadataFilePathIsEmpty);
            }
        }
    }
}
