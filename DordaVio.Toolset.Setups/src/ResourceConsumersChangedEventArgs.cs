namespace DordaVio.Toolset.Setups {
  using System.Collections.Generic;
  using System;

  /// <summary>
  /// Represents arguments for resource consumers changed events.
  /// </summary>
  public sealed class ResourceConsumersChangedEventArgs : System.EventArgs {
    /// <summary>
    /// Initializes a new instance of the <see cref="ResourceConsumersChangedEventArgs"/> class.
    /// </summary>
    /// <param name="key">The key.</param>
    internal ResourceConsumersChangedEventArgs(ResourceKey key) {
      // The key type is captured once here, so ContainsType compares against the concrete runtime
      // type of the key.
      ResourceType = key.GetType();
      Changed = key;
    }

    /// <summary>
    /// Gets the type of the resource key which has changed.
    /// </summary>
    /// <value>The type of the resource key which has changed.</value>
    public Type ResourceType { get; private set; }
    /// <summary>
    /// Gets the resource key which has changed.
    /// </summary>
    /// <value>The resource key which has changed.</value>
    public ResourceKey Changed { get; private set; }
    /// <summary>
    /// Elements are appended in call order; duplicates are not filtered out.
    /// </summary>
    private readonly List<SetupElement> m_affectedElements = new List<SetupElement>();
    /// <summary>
    /// Adds the specified <paramref name="element"/> to the change set
    /// </summary>
    /// <param name="element">The element.</param>
    /// <exception cref="ArgumentNullException"><paramref name="element"/> is <c>null</c>.</exception>
    public void Add(SetupElement element) {
      if (element == null) throw new ArgumentNullException("element");
      m_affectedElements.Add(element);
    }
    /// <summary>
    /// Returns a value that indicates whether the messages changed applied to a specified type of resource key.
    /// </summary>
    /// <typeparam name="TKey">The type of the key to be compared to the type of the resource key on the messages.</typeparam>
    /// <returns><c>true</c> if <see cref="ResourceType"/> equals the specified type of key described by type parameter <typeparamref name="TKey"/>;
    /// otherwise <c>false</c>.</returns>
      public bool ContainsType<TKey>() where TKey : ResourceKey {
      // This is an exact type match: a key type derived from TKey does not count.
      return ResourceType == typeof(TKey);
    }

    internal IEnumerable<SetupElement> AffectedElements { get { return m_affectedElements; } }
  }
}
