/*
 * Validates both arguments, then appends every item of a sequence to an ObservableCollection in
 * enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DordaVio.CalTool.EthernetCodeLoader.Extensions
{
    /// <summary>
    /// Extension functions for collection of type  ObservableCollection<T>
    /// </summary>
    internal static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Each item goes through Add, so listeners get one CollectionChanged notification per item
        /// rather than one batch; an empty sequence changes nothing, and if enumeration throws
        /// partway, items already added stay in the collection.
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> observableCollection,
                                       IEnumerable<T> items)
        {
            // Verify parameters
            if (observableCollection == null)
            {
                throw new ArgumentNullException("observableCollection");
            }
            else if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            // Add each item in turn
            foreach (T item in items)
            {
                observableCollection.Add(item);
            }
        }
    }
}
