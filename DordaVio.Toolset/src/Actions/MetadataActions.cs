namespace DordaVio.Toolset.Actions
{
  using System.Collections.ObjectModel;
  using System.Windows.Markup;

  /// <summary>
  /// Holds a collection of <see cref="MetadataAction"/> that can be edited within XAML resource files.
  /// </summary>
  [ContentProperty(nameof(Actions))]
  public class MetadataActions
  {
    /// <summary>
    /// Gets the actions that are currently held by this instance.
    /// </summary>
    public MetadataActionsCollection Actions
    {
      get { return m_actions; }
    }
    /// <summary>
    /// The collection is created once and never replaced, so XAML content adds items into this same
    /// instance through the read-only property.
    /// </summary>
    private readonly MetadataActionsCollection m_actions = new MetadataActionsCollection();
  }

  /// <summary>
  /// Defines a collection of <see cref="MetadataAction"/> type.
  /// </summary>
  public class MetadataActionsCollection : KeyedCollection<string, System.Type>
  {
    /// <summary>
    /// Gets the key from <see cref="MetadataAction"/> type.
    /// </summary>
    /// <param name="item">
    /// The item.
    /// </param>
    /// <returns>
    /// The key.
    /// </returns>
    protected override string GetKeyForItem(System.Type item)
    {
      // KeyedCollection calls this on insert, so a null type is rejected here rather than stored
      // without a key.
      if (item == null)
      {
        throw new System.ArgumentNullException(nameof(item));
      }

      // Keys use the short type name without namespace, so two action types with the same name in
      // different namespaces collide and the second add throws ArgumentException.
      return item.Name;
    }
  }
}
