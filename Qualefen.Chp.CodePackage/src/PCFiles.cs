using System.ComponentModel;
using System.Windows.Markup;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// CHP PCFiles container element
    /// </summary>
    /// <remarks>
    /// The manifest shall contain at least one project file, earlier versions of the ChP system
    /// support multiple project file[s]. The tool looks for the PCFiles element in the
    /// manifest; any PCFile[s] found within this element are presented to the user and are
    /// available for launching.
    /// If no PCFiles element is present the tool shall continue to function without
    /// presenting any Project Files to the user.
    /// </remarks>
    [ContentProperty("Content")]
    public class PCFiles : ICodePackageContent
    {
        /// <summary>
        /// Create a PCFiles container
        /// </summary>
        public PCFiles()
        {
            Content = new PCFilesContentCollection();
        }
        /// <summary>
        /// Container element hold the PCFile[s]
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public PCFilesContentCollection Content { get; set; }
    }
}
