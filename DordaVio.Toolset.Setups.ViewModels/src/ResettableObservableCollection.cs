/*
 * Extends ObservableCollection with a Reset method that raises a Reset change notification without
 * altering the items, so bound listeners can reload the whole list.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace DordaVio.Toolset.Setups.ViewModels
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ResettableObservableCollection<T> : ObservableCollection<T>
    {
        public void Reset()
        {
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
