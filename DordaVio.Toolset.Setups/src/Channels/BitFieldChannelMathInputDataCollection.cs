using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Channels {
  /// <summary>Provides a collection of <see cref="BitFieldChannelMathInputData"/> instances.</summary>
  [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public class BitFieldChannelMathInputDataCollection : SetupElementCollection<BitFieldChannelMathInputData, MathBitFieldChannel> {
    /// <summary>Initializes a new instance of the <see cref="BitFieldChannelMathInputDataCollection"/> class.</summary>
    /// <param name="onCollectionChanged">The action to perform when the collection changed.</param>
    internal BitFieldChannelMathInputDataCollection(Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
      : base(true, onCollectionChanged) { }

    /// <summary>Adds a math input channel data instance to this collection.</summary>
    /// <param name="item">The element to add.</param>
    /// <exception cref="ArgumentNullException"><paramref name="item"/> is <see langword="null"/>.</exception>
    /// <exception cref="NotEditableException">The collection is locked by the owning <see cref="SetupElement"/> and cannot be modified.</exception>
    internal void Add(BitFieldChannelMathInputData item) {
      // Null checks and the lock check are expected to come from the base collection method, as
      // the documented exceptions suggest.
      base.AddItem(item);
    }

    /// <summary>Adds a range of mathematical input instances to the collection.</summary>
    /// <param name="items">The items which should be added to the collection.</param>
    /// <exception cref="ArgumentNullException"><paramref name="items"/> is <see langword="null"/>.</exception>
    /// <exception cref="NotEditableException">The collection is locked by the owning <see cref="SetupElement"/> and cannot be modified.</exception>
    internal void AddItems(List<BitFieldChannelMathInputData> items) {
      base.AddItemRange(items);
    }

    /// <summary>Removes a range of mathematical input instances from the collection.</summary>
    /// <param name="items">The items which should be removed from the collection.</param>
    /// <exception cref="ArgumentNullException"><paramref name="items"/> is <see langword="null"/>.</exception>
    /// <exception cref="NotEditableException">The collection is locked by the owning <see cref="SetupElement"/> and cannot be modified.</exception>
    internal void RemoveItems(List<BitFieldChannelMathInputData> items) {
      base.RemoveItemRange(items);
    }

    #region SetupElementCollection Overrides
    /// <summary>Gets a name which is appropriate for an element in the collection.</summary>
    /// <param name="item">The item whose name is being retrieved.</param>
    /// <returns>A string object name.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="item"/> is <see langword="null"/>.</exception>
    protected override string GetChildName(BitFieldChannelMathInputData item) {
      if (item == null) {
        throw new ArgumentNullException("item");
      }
      // The child name is the channel's name, so an item without a channel key would throw here.
      return item.Channel.Name;
    }

    /// <summary>Creates an element which is stored in this collection.</summary>
    /// <returns>An instance of <see cref="BitFieldChannelMathInputData"/>.</returns>
    protected override BitFieldChannelMathInputData CreateItem() {
      // Items created for loading start without a channel and get one when their data is
      // deserialized.
      return new BitFieldChannelMathInputData();
    }
    #endregion
  }
}
