/*
 * Creates new Folder setup nodes. Each folder gets a localized name built from a format fragment
 * and Name, and is given this factory's AvailableNodes collection of child factories; NodeType and
 * NodeName report Folder's type id and Name.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DordaVio.Toolset.Setups
{
  public sealed class FolderFactory : SetupNodeFactory
  {
    public Collection<SetupNodeFactory> AvailableNodes
    {
      get
      {
        return m_availableNodes;
      }
    }

    public string Name { get; set; }

    public override SetupNode Create()
    {
      return new Folder(string.Format(CultureInfo.CurrentCulture, Properties.Resources.NewFolderNameFragment, Name), m_availableNodes, false);
    }

    public override Guid NodeType
    {
      get
      {
        return Folder.GetNodeType();
      }
    }

    public override string NodeName
    {
      get
      {
        return Name;
      }
    }

    private readonly Collection<SetupNodeFactory> m_availableNodes = new Collection<SetupNodeFactory>();
  }
}
