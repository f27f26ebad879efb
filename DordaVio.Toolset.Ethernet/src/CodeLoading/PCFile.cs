using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Windows.Markup;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
  /// <summary>
  /// Defines the content of a PCFiles in a CodeFile (configuration file or complete file).
  /// </summary>
  [ContentProperty("Content")]
  [DebuggerDisplay("DisplayName = {DisplayName}")]
  public class PCFile : IPCFile, ICodePackageContent
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="PCFile"/> class.
    /// </summary>
    public PCFile()
    {
    }
    /// <summary>
    /// Gets or sets a complete path to the PC file.
    /// </summary>
    public string Path { get; set; }
    /// <summary>
    /// Gets or sets a friendly name for the PC file.
    /// </summary>
    public string DisplayName { get; set; }
    /// <summary>
    /// Gets or sets the verb of the PC file.
    /// </summary>
    public string Verb { get; set; }
  }
}
