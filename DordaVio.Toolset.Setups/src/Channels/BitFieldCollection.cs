using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DordaVio.Toolset.Setups.Channels {
  /// <summary>Provides a collection of <see cref="BitField"/> elements.</summary>
  /// <typeparam name="TSetupElement">The type of the parent <see cref="SetupElement"/>.</typeparam>
  [SuppressMessage(
    "Microsoft.Naming",
    "CA1710:IdentifiersShouldHaveCorrectSuffix")]
  [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public class BitFieldCollectionBase<TSetupElement> : SetupElementCollection<BitField, TSetupElement> where TSetupElement : SetupElement, IBitFieldCollectionOwner {
    /// <summary>Whether this collection holds bit fields of mathematical channels or bit fields of physical channels.</summary>
    private readonly bool m_isMath;

    /// <summary>Initializes a new instance of the <see cref="BitFieldCollectionBase{TSetupElement}"/> class.</summary>
    /// <param name="isMath"><see langword="true"/> if the collection contains bit fields of mathematical channels; otherwise, <see langword="false"/>.</param>
    public BitFieldCollectionBase(bool isMath)
      : base(true) {
      m_isMath = isMath;
    }

    /// <summary>Adds a  <see cref="BitField"/> instance with a specified name to this collection.</summary>
    /// <param name="name">The name of the bit field being added.</param>
    /// <exception cref="ArgumentException"><paramref name="name"/> is <see langword="null"/> or an empty value.</exception>
    /// <exception cref="NotEditableException">The collection is locked by the owning <see cref="SetupElement"/> and cannot be modified.</exception>
    public BitField Add(string name) {
      // Null and empty names are both rejected, though the exception type names only the null
      // case.
      if (string.IsNullOrEmpty(name)) {
        throw new ArgumentNullException("name");
      }
      if (IsReadOnly) {
        throw new NotEditableException();
      }
      BitField result;
      // Creation and insertion share one undo token, so a single undo removes the new bit field.
      using (GetUndoToken(string.Format(CultureInfo.InvariantCulture, ChannelResources.AddBitFieldUndoToken, name))) {
        // The abbreviated name starts out equal to the full name.
        result = new BitField(m_isMath) {
          Name = name,
          AbbreviatedName = name
        };
        AddItem(result);
      }
      return result;
    }

    /// <summary>Adds a new <see cref="BitField"/> instance to the collection.</summary>
    /// <param name="field">The field to add.</param>
    /// <exception cref="ArgumentNullException"><paramref name="field"/> is <see langword="null"/>.</exception>
    /// <exception cref="NotEditableException">The collection is locked by the owning <see cref="SetupElement"/> and cannot be modified.</exception>
    public void Add(BitField field) {
      if (field == null) {
        throw new ArgumentNullException("field");
      }
      if (IsReadOnly) {
        throw new NotEditableException();
      }
      AddItem(field);
    }

    /// <summary>Adds a list of <see cref="BitField"/> instances to the collection.</summary>
    /// <param name="fields">The fields to add.</param>
    /// <exception cref="ArgumentNullException"><paramref name="fields"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">The collection is already instantiated and thus cannot be loaded from external resource.</exception>
    internal void Add(List<BitField> fields) {
      // This overload is for bulk loading; it fails once the collection is already instantiated
      // rather than appending.
      PrepareForLoad();
      AddItemRange(fields);
    }

    #region SetupElementCollection Overrides
    /// <summary>Gets a name which is appropriate for an element in the collection.</summary>
    /// <param name="item">The item whose name is being retrieved.</param>
    /// <returns>A string object name.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="item"/> is <see langword="null"/>.</exception>
    protected override string GetChildName(BitField item) {
      if (item == null) {
        throw new ArgumentNullException("item");
      }
      return item.Name;
    }

    /// <summary>Creates an element which is stored in this collection.</summary>
    /// <returns>An instance of <see cref="BitField"/>.</returns>
    protected override BitField CreateItem() {
      // New items inherit whether this collection belongs to a math or a physical channel.
      return new BitField(m_isMath);
    }
    #endregion
  }

  /// <summary>Provides a collection of <see cref="BitField"/> elements.</summary>
  /// <remarks>Instances of this class are created by <see cref="PhysicalBitFieldChannel"/>.</remarks>
  [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public sealed class BitFieldCollection : BitFieldCollectionBase<BitFieldChannel> {
    /// <summary>Initializes a new instance of the <see cref="BitFieldCollection"/> class.</summary>
    /// <param name="isMath"><see langword="true"/> if the bit field belongs to a mathematical channel; otherwise, <see langword="false"/>.</param>
    public BitFieldCollection(bool isMath)
      : base(isMath) { }
  }
}
