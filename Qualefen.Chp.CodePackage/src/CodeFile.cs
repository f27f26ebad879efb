/*
 * Describes one code file with its path, section, display name, ancillary device, port and a keyed
 * content collection. Items are keyed by their runtime type name. The Version, Components and
 * Dependencies properties look up those names and return null when that item is absent.
 * CodeFileValidator reads these properties to decide which nested validators to run.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Markup;

namespace Qualefen.Chp.CodePackage
{
  /// <summary>
  /// Child elements in markup are added to Content, not set as separate properties.
  /// </summary>
  [ContentProperty("Content")]
  [DebuggerDisplay("DisplayName = {DisplayName}")]
  public class CodeFile : ICodeFile
  {
    public CodeFile()
    {
      this.Content = new CodeFileContentCollection();
    }

    public string Path { get; set; }
    public string Section { get; set; }
    public string DisplayName { get; set; }
    public string AncillaryDevice { get; set; }
    public int Port { get; set; }

    /// <summary>
    /// Content visibility tells serializers to write the collection's items; the lookups below are
    /// hidden because they only read from this collection.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public KeyedCollection<string, ICodeFileContent> Content { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Version Version
    {
      get
      {
        Version version = null;
        // Contains guards the indexer, which throws on a missing key, so an absent item yields
        // null here.
        if (this.Content.Contains(s_versionKey))
        {
          version = (Version)this.Content[s_versionKey];
        }

        return version;
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Components Components
    {
      get
      {
        Components components = null;
        if (this.Content.Contains(s_componentsCollectionKey))
        {
          components = (Components)this.Content[s_componentsCollectionKey];
        }

        return components;
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Dependencies Dependencies
    {
      get
      {
        Dependencies dependencies = null;
        if (this.Content.Contains(s_dependenciesCollectionKey))
        {
          dependencies = (Dependencies)this.Content[s_dependenciesCollectionKey];
        }

        return dependencies;
      }
    }

    /// <summary>
    /// These keys match the default collection's key, item.GetType().Name, so at most one Version,
    /// one Components and one Dependencies item can be held.
    /// </summary>
    private static readonly string s_versionKey           = typeof(Version).Name;
    private static readonly string s_componentsCollectionKey = typeof(Components).Name;
    private static readonly string s_dependenciesCollectionKey = typeof(Dependencies).Name;
  }


}
