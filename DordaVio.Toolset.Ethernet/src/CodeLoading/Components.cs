/*
 * Code file content item that holds the list of Component entries; CodeFile stores it under the
 * key "Components" and returns it from its Components getter. ContentProperty sends XAML child
 * Component elements into Content.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;

    using DordaVio.DataAccess;

    using System.Windows.Markup;

    [ContentProperty("Content")]
    public class Components : ICodeFileContent
    {
        public Components()
        {
            this.Content = new ComponentsContentsCollection();
        }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification="Public setter required for support of legacy code packages")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public ComponentsContentsCollection Content
        {
            get;
            set;
        }
    }
}
