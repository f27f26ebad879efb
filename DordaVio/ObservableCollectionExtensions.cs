using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DordaVio
{
    /// <summary>
    /// Extension functions for collection of type ObservableCollection&lt;T&gt;.
    /// </summary>
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Adds items one at a time, so each item raises its own CollectionChanged notification.
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> observableCollection, IEnumerable<T> items)
        {
            if (observableCollection == null)
            {
                throw new ArgumentNullException(nameof(observableCollection));
            }
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            foreach (T item in items)
            {
                observableCollection.Add(item);
            }
        }
    }
}
