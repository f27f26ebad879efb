using System.Collections.Specialized;

namespace DordaVio.Toolset.Setups {
    /// <summary>
    ///     Represents move of a standard collection item.
    /// </summary>
    internal sealed class SmartCollectionMoveUndoAction<TSetupElement, TData> : UndoRedoAction where TSetupElement : SetupElement {
        readonly SmartCollection<TData, TSetupElement> m_baseCollection;
        readonly int m_index1;
        readonly int m_index2;

        /// <summary>
        ///     Initializes a new instance of the SmartCollectionMoveUndoAction class.
        /// </summary>
        /// <param name="baseCollection">
        ///     The collection that raised the event.
        /// </param>
        /// <param name="index1">
        ///     The original index.
        /// </param>
        /// <param name="index2">
        ///     The new index.
        /// </param>
        public SmartCollectionMoveUndoAction(SmartCollection<TData, TSetupElement> baseCollection, int index1, int index2) {
            m_baseCollection = baseCollection;
            m_index1 = index1;
            m_index2 = index2;
        }

        /// <summary>
        ///     Applies the state of the item.
        /// </summary>
        /// <param name="setupElement">
        /// The setup element that owns this undo redo action.
        /// </param>
        /// <param name="undoing">
        /// A value indicating whether the action should undo instead of redo.
        /// </param>
        protected override void Apply(SetupElement setupElement, bool undoing) {
            // The same Move call serves both undo and redo, since undoing is never read here; the
            // third argument is passed as true on every replay.
            m_baseCollection.Move(m_index1, m_index2, true);
            // The owning element is marked as needing validation and as having unsaved changes
            // after each replay, so a moved item is checked again and the setup counts as
            // modified.
            m_baseCollection.CollectionData.SmartProperty.MarkNeedsValidationAndUnsavedChanges(setupElement);
        }

        /// <summary>
        ///     Calls NotifyCollectionChange to notify a change in a collection.
        /// </summary>
        /// <param name="setupElement">
        /// The setup element that owns this undo redo action.
        /// </param>
        protected override void Notify(SetupElement setupElement) {
            // The Move event reports m_index2 as the new index and m_index1 as the old one, and
            // the item is read at m_index2, so the collection must already hold the moved item
            // there when this runs.
            m_baseCollection.FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, m_baseCollection[m_index2], m_index2, m_index1));
        }
    }
}
