/*
 * ObservableCollection that inserts or removes a contiguous block in one step and then raises a
 * single Reset instead of one notification per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DordaVio.Toolset.Shell.Setup.Comparison.Views.TreeListView
{
    public class ObservableCollectionWithRange<T> : ObservableCollection<T>
    {
        public void RemoveRange(int index, int count)
        {
            // CheckReentrancy throws if this runs from inside a CollectionChanged handler while
            // more than one handler is attached.
            CheckReentrancy();
            (this.Items as List<T>).RemoveRange(index, count);
            OnReset();
        }

        public void InsertRange(int index, IEnumerable<T> items)
        {
            CheckReentrancy();
            (this.Items as List<T>).InsertRange(index, items);
            OnReset();
        }

        private void OnReset()
        {
            OnPropertyChanged(nameof(this.Count));
            // "Item[]" is the name bindings watch for indexer changes, so indexed bindings re-read
            // their values.
            OnPropertyChanged("Item[]");
            // Listeners get no index or item details and must re-read the whole collection.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
    }
}
