using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Markup;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// CHP Components information.
    /// This XML element is used to represent a component in the CODE file.
    /// Each component name should generally be associated with the relevant file name 
    /// so that the overall format of the manifest is always human readable.
    /// </summary>
    [ContentProperty("Content")]
    public class Component
    {
        /// <summary>
        /// The key is the type name of this namespace's Version, not System.Version, so only one
        /// Version element per component.
        /// </summary>
        private static readonly string s_versionKey = typeof(Version).Name;

        /// <summary>
        /// Create a Component element
        /// </summary>
        public Component()
        {
            // Starts empty, so Version is null until a Version element is added.
            Content = new CodeFileContentCollection();
        }

        /// <summary>
        /// The name of the component.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// This container holds the content elements of the component, such as its version.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public KeyedCollection<string, ICodeFileContent> Content { get; set; }

        /// <summary>
        /// Version element defining the component version(s)
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Version Version
        {
            get
            {
                // Null when no Version element is present.
                Version version = null;
                if (Content.Contains(s_versionKey))
                {
                    version = (Version)Content[s_versionKey];
                }
                return version;
            }
        }
    }
}
