using System.Windows.Markup;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// CHP MetadataFile element. It describes the metadata file which holds the device names
    /// and the CH priority states
    /// </summary>
    public class MetadataFile : IMetadataFile, ICodePackageContent
    {
        /// <summary>
        /// File system path of the the metadata file. This is an XML file with schema bch_ecu_metadata.xsd.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Create a new instance
        /// </summary>
        public MetadataFile()
        {           
        }
    }
}
