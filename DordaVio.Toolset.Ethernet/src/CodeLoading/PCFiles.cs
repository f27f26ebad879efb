using System.ComponentModel;
using System.Xml.Serialization;
using System.Windows.Markup;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
  /// <summary>
  /// Defines a list of PC Files in a CodeFile (configuration file or complete file).
  /// </summary>
  [ContentProperty("Content")]
  public class PCFiles : ICodePackageContent
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="PCFiles"/> class.
    /// </summary>
    public PCFiles()
    {
      // Starts empty so XAML content items have a collection to add to. The public setter can
      // still replace it or set it to null.
      Content = new PCFilesContentCollection();
    }

    /// <summary>
    /// Gets or sets a collection of PC Files. Actual type is <see cref="PCFilesContentCollection"/>.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public PCFilesContentCollection Content { get; set; }
  }

  public class PCFilesContentCollection : System.Collections.ObjectModel.Collection<PCFile>
  {
  }
}
