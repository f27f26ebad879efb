/*
 * Wraps the package's CodeFile entries in a single content item, so the manifest's keyed content
 * collection can hold them all under the one key "CodeFiles". ContentProperty places XAML child
 * CodeFile elements into Content.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;

    using System.Windows.Markup;

    [ContentProperty("Content")]
    public class CodeFiles : ICodePackageContent
    {
        public CodeFiles()
        {
            this.Content = new CodeFilesContentCollection();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification="Public setter required for support of legacy code packages")]
        public CodeFilesContentCollection Content
        {
            get;
            set;
        }
    }
}
