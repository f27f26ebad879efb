using System.Collections.Generic;
using System.Collections.Specialized;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents a read and write collection that notifies listeners of dynamic changes.
    /// </summary>
    /// <typeparam name="T">
    /// The type of item contained within the collection
    /// </typeparam>
    public interface IObservableCollection<T> : ICollection<T>, INotifyCollectionChanged
    {
        /// <summary>
        /// Move the item at the specified index to the new specified index
        /// </summary>
        /// <param name="oldIndex">
        /// The index of the item in the collection that the item to move occupies
        /// </param>
        /// <param name="newIndex">
        /// The index that the item should be moved to
        /// </param>
        void Move(int oldIndex, int newIndex);
    }
}
