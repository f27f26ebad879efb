namespace DordaVio.Toolset.Setups {
  using System;
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>
  /// Represents a collection of folders and setup nodes.
  /// </summary>
  public sealed class SetupNodeCollection : TypedSetupElementCollection<SetupNode, Folder> {

    private readonly IDictionary<Guid, SetupNodeFactory> m_availableNodes;

    internal SetupNodeCollection(IDictionary<Guid, SetupNodeFactory> availableNodes)
      : base(true) {
      this.m_availableNodes = availableNodes;
    }

    /// <summary>
    /// Adds a new node or folder to the collection.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <exception cref="NotEditableException">The collection is read only and cannot be editted.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The type requested is not an element from the <see cref="AvailableNodes"/>.</exception>
    public void Add(Guid type) {
      if (!this.IsReadOnly) {
        // The type is checked before the undo token is opened, so an unknown type leaves no empty
        // undo entry.
        if (!m_availableNodes.ContainsKey(type)) {
          throw new ArgumentOutOfRangeException(SetupsResources.SetupNodeCollectionTypeNotAvailableError);
        }
        using (this.GetUndoToken(DordaVio.Toolset.Setups.Properties.Resources.AddNodeToFolderUndoToken)) {
          this.AddItem(this.CreateItem(type));
        }
      } else {
        throw new NotEditableException();
      }
    }

    /// <summary>
    /// Gets a collection providing access to the names of the nodes that can be added to the collection.
    /// </summary>
    /// <value>The available nodes.</value>
#pragma warning disable CA1819
    public IEnumerable<Guid> AvailableNodes {
      get { return this.m_availableNodes.Keys; }
    }
#pragma warning restore CA1819

    /// <summary>
    /// Gets the display name associated with the node type.
    /// </summary>
    /// <param name="nodeType">The node type.</param>
    /// <returns>The display name associated with the node type.</returns>
    /// <exception cref="ArgumentNullException">Passing null as the node type.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Requesting a type that is not valid.</exception>
    public string GetDisplayNameForType(Guid nodeType) {
      // Guid.Empty is treated as the null node type and gets ArgumentNullException; any other
      // unknown Guid gets ArgumentOutOfRangeException.
      if (nodeType == Guid.Empty) {
        throw new ArgumentNullException("nodeType");
      }

      string name;
      SetupNodeFactory nodeFactory;

      if (this.m_availableNodes.TryGetValue(nodeType, out nodeFactory)) {
        name = nodeFactory.NodeName;
      }
      else {
        throw new ArgumentOutOfRangeException("nodeType");
      }

      return name;
    }

    /// <summary>
    /// Creates an item from the base collection of nodes available.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <returns>A new instance of the requested node or a new folder.</returns>
    protected override SetupNode CreateItem(Guid type) {
      SetupNode returnItem = null;
      SetupNodeFactory nodeFactory;
      if (this.m_availableNodes.TryGetValue(type, out nodeFactory)) {
        returnItem = nodeFactory.Create();
      }
      else {
        throw new ArgumentOutOfRangeException(SetupsResources.SetupNodeCollectionTypeNotAvailableError);
      }

      return returnItem;
    }

    /// <summary>
    /// Checks whether the specified node should be persisted.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <returns>True if the item should be persisted.</returns>
    protected override bool ShouldPersistItem(SetupNode data) {
      // Only PersistableSetupNode instances are saved; other nodes in the collection are left out
      // of the file.
      return data is PersistableSetupNode;
    }

    /// <summary>
    /// Gets the <see cref="ISetupElementCollection{TSetupElement}.PersistenceType"/> for the specified item.
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    protected override Guid GetPersistenceType(SetupNode item) {
      // The persisted type Guid must be a key in the available-node map, because CreateItem
      // resolves it there when the node is loaded.
      return item.SetupNodeType;
    }

    protected override string GetChildName(SetupNode item) {
      return item.Name;
    }
  }
}
