using System.ComponentModel;
using System.Windows.Markup;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Dependencies container
    /// </summary>
    [ContentProperty("Content")]
    public class Dependencies : ICodeFileContent
    {
        /// <summary>
        /// Create a dependencies container
        /// </summary>
        public Dependencies()
        {
            // Starts empty; an empty Dependencies element produces no issues.
            Content = new DependenciesContentsCollection();
        }
        /// <summary>
        /// List of <see cref="Dependency"/>'s which specify CODE files which must be present
        /// before loading this CODE file.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public DependenciesContentsCollection Content { get; set; }
    }
}
