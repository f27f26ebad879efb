/*
 * Package content that wraps an ordered list of CodeFile elements; child CodeFile elements in
 * markup are added to Content.
 */
using System.ComponentModel;
using System.Windows.Markup;

namespace Qualefen.Chp.CodePackage
{
  [ContentProperty("Content")]
  public class CodeFiles : ICodePackageContent
  {
    public CodeFiles()
    {
      this.Content = new CodeFilesContentCollection();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public CodeFilesContentCollection Content { get; set; }
  }

}
