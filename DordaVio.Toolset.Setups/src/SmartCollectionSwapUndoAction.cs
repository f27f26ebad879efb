using System.Collections.Specialized;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Enables undo of a Swap in a <see cref="SmartCollection{TData,TElement}"/>.
    /// </summary>
    /// <typeparam name="TSetupElement">
    /// An implementor of <see cref="SetupElement"/>.
    /// </typeparam>
    /// <typeparam name="TData">
    /// The data type contained in the <see cref="SmartCollection{TData,TElement}"/>
    /// through the <see cref="ISmartCollectionData{TData}"/> implementor.
    /// </typeparam>
    internal sealed class SmartCollectionSwapUndoAction<TSetupElement, TData> : UndoRedoAction
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// Holds the indices as they were at the original swap; the action stays correct only if
        /// the collection is back to the length it had then.
        /// </summary>
        private readonly SmartCollection<TData, TSetupElement> m_baseCollection;
        private readonly int m_index1;
        private readonly int m_index2;

        /// <summary>
        /// A U/R action to undo a Swap in a <see cref="SmartCollection{TData,TElement}"/>.
        /// </summary>
        /// <param name="baseCollection">Collection.</param>
        /// <param name="index1">Index 1.</param>
        /// <param name="index2">Index 2.</param>
        public SmartCollectionSwapUndoAction(SmartCollection<TData, TSetupElement> baseCollection, int index1, int index2)
        {
            m_baseCollection = baseCollection;
            m_index1 = index1;
            m_index2 = index2;
        }

        /// <summary>
        /// Applies a SmartCollection Swap action.
        /// </summary>
        /// <param name="setupElement">Setup element to which this action belongs to.</param>
        /// <param name="undoing"><c>True</c> when undoing.</param>
        protected override void Apply(SetupElement setupElement, bool undoing)
        {
            // Swapping the same two indices is its own inverse, so undo and redo both run this one
            // call and never look at undoing. The false argument passes a flag to Swap that this
            // action leaves unused.
            m_baseCollection.Swap(m_index1, m_index2, false);
            // Marks the owning element after the swap, so the setup shows unsaved and is validated
            // again whether the step is undone or redone.
            m_baseCollection.CollectionData.SmartProperty.MarkNeedsValidationAndUnsavedChanges(setupElement);
        }

        /// <summary>
        /// Notifies the UI that changes have occurred.
        /// </summary>
        /// <param name="setupElement">Setup element to which this action belongs to.</param>
        protected override void Notify(SetupElement setupElement)
        {
            // Notify listeners of collection change.
            m_baseCollection.FireCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Move,
                m_baseCollection[m_index2],
                m_index2,
                m_index1));
        }
    }
}
