/*
 * An undo/redo step for replacing one item of a SmartCollection at a fixed index. Each Apply calls
 * ReplaceItem with the current pair of items and then swaps the two fields, so the same object
 * serves alternately as undo and redo. It then marks the collection's smart property as needing
 * validation and having unsaved changes, and Notify raises a Replace event built from the swapped
 * fields.
 */
using System.Collections.Specialized;

namespace DordaVio.Toolset.Setups
{
  internal sealed class SmartCollectionPropertyReplaceUndoAction<TSetupElement, TData> : UndoRedoAction
    where TSetupElement : SetupElement
  {
    public SmartCollectionPropertyReplaceUndoAction(SmartCollection<TData, TSetupElement> baseCollection, TData oldItem, TData newItem, int startingIndex)
    {
      m_baseCollection = baseCollection;
      m_newItem = newItem;
      m_oldItem = oldItem;
      m_startingIndex = startingIndex;
    }

    protected override void Apply(SetupElement setupElement, bool undoing)
    {
      m_baseCollection.ReplaceItem(m_newItem, m_oldItem, m_startingIndex, true);
      // Example: built with old A and new B, the first Apply passes (B, A) and leaves new = A, old
      // = B; the next Apply passes (A, B) and restores the first pair.
      TData temporaryItem = m_newItem;
      m_newItem = m_oldItem;
      m_oldItem = temporaryItem;
      m_baseCollection.CollectionData.SmartProperty.MarkNeedsValidationAndUnsavedChanges(setupElement);
    }

    protected override void Notify(SetupElement setupElement)
    {
      // Reads the fields after Apply has swapped them, so the event reports as new the item just
      // passed as the old argument to ReplaceItem.
      NotifyCollectionChangedEventArgs replaceItemEvent = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, m_newItem, m_oldItem, m_startingIndex);
      m_baseCollection.FireCollectionChanged(replaceItemEvent);
    }

    private readonly SmartCollection<TData, TSetupElement> m_baseCollection;
    private TData m_oldItem;
    private TData m_newItem;
    private readonly int m_startingIndex;
  }
}
