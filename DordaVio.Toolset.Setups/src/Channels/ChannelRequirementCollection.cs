using System;

namespace DordaVio.Toolset.Setups.Channels {
  /// <summary>
  /// Manages a collection of channel requirements.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public sealed class ChannelRequirementCollection<TParent> : SetupElementCollection<ChannelRequirement, TParent>
    where TParent : SetupElement
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelRequirementCollection&lt;TParent&gt;"/> class.
    /// </summary>
    public ChannelRequirementCollection() {
    }

    /// <summary>
    /// Adds the specified <paramref name="requirement"/> to the collection.
    /// </summary>
    /// <param name="requirement">A <see cref="ChannelRequirement"/> that defines the channel requirements.</param>
    public void Add(ChannelRequirement requirement) {
      // Adding to a read-only collection fails at once, so callers see the error before the
      // collection changes.
      if (this.IsReadOnly) {
        throw new NotEditableException();
      }

      this.AddItem(requirement);
    }

    /// <summary>
    /// Removes all of the channel requirements from the collection.
    /// </summary>
    public void ClearAll() {
      // Unlike Add, clearing does not check IsReadOnly here; any such rule is left to ClearItems.
      this.ClearItems();
    }
  }
}
