using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Per-property options for smart collection properties: undo participation, undo token labels
    /// for each kind of edit, and change handler registration.
    /// </summary>
    internal interface ISmartCollectionPropertyData<TSetupElement, TData>
        where TSetupElement : SetupElement
    {
        /// <summary>
        /// Quick toggle to allow user to disable the undo system for the current setup.
        /// </summary>
        bool ParticipateInUndo { get; }

        /// <summary>
        /// This string is used to label the undo token for clear operations.
        /// </summary>
        string ClearUndoTokenName { get; }

        /// <summary>
        /// This string is used to label the undo token for remove operations.
        /// </summary>
        string RemoveUndoTokenName { get; }

        /// <summary>
        /// This string is used to label the undo token for insert operations.
        /// </summary>
        string InsertUndoTokenName { get; }

        /// <summary>
        /// This string is used to label the undo token for replace operations.
        /// </summary>
        string ReplaceUndoTokenName { get; }

        /// <summary>
        /// This string is used to label the undo token for swap operations.
        /// </summary>
        string SwapUndoTokenName { get; }

        /// <summary>
        /// Returns a SmartProperty instance.
        /// </summary>
        SmartProperty SmartProperty { get; }

        /// <summary>
        /// Returns a value representing whether there are any change handlers registered.
        /// </summary>
        bool HasChangeHandlers { get; }

        /// <summary>
        /// Registers a change handler to be invoked when the property value is
        /// replaced, changed, added to or removed from.
        /// </summary>
        Action<TData, TSetupElement> AddChangeHandler { get; }

        /// <summary>
        /// Unregisters the specified change handler.
        /// </summary>
        Action<TData, TSetupElement> RemoveChangeHandler { get; }
    }
}
