namespace DordaVio.Toolset.Setups {

  using System.Collections.Generic;
  using System.Collections.Specialized;

  /// <summary>
  /// An undo action that reverses the addition/removal of items in a <see cref="SmartCollection{TData,TSetupElement}"/>.
  /// </summary>
  /// <typeparam name="TSetupElement">Specifies the type of setup element that the collection stores.</typeparam>
  /// <typeparam name="TData">Specifies the type of data that the collection stores.</typeparam>
  internal sealed class SmartCollectionPropertyAddRemoveUndoAction<TSetupElement, TData> : UndoRedoAction where TSetupElement : SetupElement {

    /// <summary>
    /// The collection that should be updated by the undo action.
    /// </summary>
    private readonly SmartCollection<TData, TSetupElement> m_baseCollection;

    /// <summary>
    /// The items that were added to or removed from the collection.
    /// </summary>
    private readonly List<TData> m_items;

    /// <summary>
    /// The point at which the items were inserted into or removed from the collection.
    /// </summary>
    private readonly int m_startingIndex;

    /// <summary>
    /// Indicates whether the undo action should insert or remove the specified items.
    /// </summary>
    private bool m_addItemsOnApply;

    /// <summary>
    /// Indicates whether there are multiple items to undo, therefore we need to do a full collection changed
    /// notification.
    /// </summary>
    private readonly bool m_haveMultipleItems;

    /// <summary>
    /// Initializes a new instance of the <see cref="SmartCollectionPropertyAddRemoveUndoAction{TSetupElement, TData}"/>
    /// class.
    /// </summary>
    /// <param name="baseCollection">The base collection object for which an undo operation needs to be performed.</param>
    /// <param name="items">The items that need to be removed or added from the collection.</param>
    /// <param name="startingIndex">The point at which the items should be inserted into the collection or removed from it.</param>
    /// <param name="addItemsOnApply">
    /// Indicates whether the items should be removed (when false) or re-added to the collection (when true).
    /// </param>
    public SmartCollectionPropertyAddRemoveUndoAction(SmartCollection<TData, TSetupElement> baseCollection, IList<TData> items, int startingIndex, bool addItemsOnApply) {
      this.m_baseCollection = baseCollection;
      // The items are copied into a new list so that later changes to the caller's list do not
      // alter what undo or redo applies.
      this.m_items = new List<TData>(items);
      this.m_addItemsOnApply = addItemsOnApply;
      // A single item gets a precise Add or Remove notification; more than one item falls back to
      // Reset in Notify.
      this.m_haveMultipleItems = items.Count > 1;
      this.m_startingIndex = startingIndex;
    }

    /// <summary>
    /// Applies the undo or redo action.
    /// </summary>
    /// <param name="setupElement">The setup element that the action is to be performed on.</param>
    /// <param name="undoing">
    /// Indicates whether the action is to be undone (when true) or redone (when false).
    /// </param>
    protected override void Apply(SetupElement setupElement, bool undoing) {
      // Each Apply does the opposite of the previous one, so the same action object serves both
      // undo and redo by toggling the flag.
      if (this.m_addItemsOnApply) {
        this.m_baseCollection.InsertItems(this.m_items, this.m_startingIndex, true);
      }
      else {
        this.m_baseCollection.RemoveItems(this.m_items, this.m_startingIndex, true);
      }

      // The flag is flipped after applying, so Notify sees the inverted value. When it is now true
      // the items were just removed, which is why Notify reports Remove; when it is false they
      // were added.
      this.m_addItemsOnApply = !this.m_addItemsOnApply;
      this.m_baseCollection.CollectionData.SmartProperty.MarkNeedsValidationAndUnsavedChanges(setupElement);
    }

    /// <summary>
    /// A single shared Reset args object is used for every multi-item notification.
    /// </summary>
    private static NotifyCollectionChangedEventArgs s_resetArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);

    /// <summary>
    /// Notifies any third parties that have subscribed to the changes to the collection.
    /// </summary>
    protected override void Notify(SetupElement setupElement) {
      NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs;

      if (!this.m_haveMultipleItems) {
        // This reads the flag after Apply has toggled it, so true means the last step removed the
        // items.
        NotifyCollectionChangedAction action = this.m_addItemsOnApply
          ? NotifyCollectionChangedAction.Remove
          : NotifyCollectionChangedAction.Add;
        notifyCollectionChangedEventArgs = new NotifyCollectionChangedEventArgs(action, this.m_items, this.m_startingIndex);
      }
      else {
        notifyCollectionChangedEventArgs = s_resetArgs;
      }

      this.m_baseCollection.FireCollectionChanged(notifyCollectionChangedEventArgs);
    }
  }
}
