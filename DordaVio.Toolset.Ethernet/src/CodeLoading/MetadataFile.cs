/*
 * Package content item giving the path of the metadata file; CodePackageManifest returns it
 * through its MetadataFile getter.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using DordaVio.DataAccess;

    public class MetadataFile : IMetadataFile, ICodePackageContent
    {
        public string Path
        {
            get;
            set;
        }
    }
}
