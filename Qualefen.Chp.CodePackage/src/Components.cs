using System.ComponentModel;
using System.Windows.Markup;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// CHP Components information.
    /// This class describes all the CHP components that are loaded by the CODE file of this CodeFile.
    /// </summary>
    [ContentProperty("Content")]
    public class Components : ICodeFileContent
    {
        /// <summary>
        /// Create a Components element
        /// </summary>
        public Components()
        {
            // Initialised so that XAML content can be added directly without a null check.
            Content = new ComponentsContentsCollection();
        }

        /// <summary>
        /// Components information associated with this code file. A CHP component is a container
        /// for software functionality which is loaded into the ECU. Each CodeFile may contain
        /// the CODE file containing one or more components.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public ComponentsContentsCollection Content { get; set; }
    }
}
