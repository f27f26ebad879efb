/*
 * Keeps a sorted list of view models, one per channel identifier, ordered by
 * ChannelIdentifierComparerForUI, and raises CollectionChanged with each item's sorted index.
 * Items can only be added through EnsureExists and removed through the identifier-based Remove;
 * the interface's Add, Remove and Move throw. After each insertion or removal, the neighbours that
 * share the affected channel name are scanned again. Each of them shows an explicit label when two
 * or more identifiers share that name.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using DordaVio.Toolset.PropertyDatabases;

namespace DordaVio.Toolset.Shell.Channels
{
    public class ChannelIdentifierViewModelCollection : IObservableCollection<ChannelIdentifierViewModel>
    {
        #region Fields

        /// <summary>
        /// The list is keyed by identifier, so each identifier has at most one view model. Values
        /// come out in the comparer's order, which is the order the indexes in the change events
        /// refer to.
        /// </summary>
        private readonly SortedList<ChannelIdentifier, ChannelIdentifierViewModel> m_items
            = new SortedList<ChannelIdentifier, ChannelIdentifierViewModel>(ChannelIdentifierComparerForUI.Instance);

        #endregion // Fields

        #region Constructors

        internal ChannelIdentifierViewModelCollection()
        {
            
        }

        #endregion // Constructors

        #region Events

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected virtual void OnNotifyCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        #endregion // Events

        #region Methods

        /// <summary>
        /// An identifier that is already present is ignored, so repeated calls are harmless. The
        /// index is read after Add because the sorted list decides the position, and both the Add
        /// event and the label scan use it.
        /// </summary>
        internal void EnsureExists(ChannelIdentifier identifier)
        {
            if (!m_items.ContainsKey(identifier))
            {
                ChannelIdentifierViewModel vm = new ChannelIdentifierViewModel(identifier);
                m_items.Add(identifier, vm);

                int index = m_items.IndexOfKey(identifier);

                OnNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Add, vm, index));

                UpdateLabelsForChannelsWithName(identifier.Name, index);
            }
        }

        internal void Remove(ChannelIdentifier identifier)
        {
            // IndexOfKey returns -1 for an unknown identifier, so removing an absent key does
            // nothing.
            int index = m_items.IndexOfKey(identifier);

            if (index >= 0)
            {
                ChannelIdentifierViewModel vm = m_items[identifier];

                m_items.RemoveAt(index);
                OnNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Remove, vm, index));

                // After removal, index points at the item that slid into the empty slot, or at
                // Count if the last item was removed, which is where the scan must start.
                UpdateLabelsForChannelsWithName(identifier.Name, index);
            }
        }

        /// <summary>
        /// Collects the run of items whose Name equals channelName, scanning forward from indexHint
        /// and backward from indexHint - 1. This relies on same-named identifiers sitting next to
        /// each other in the comparer's order. Example: with names A, B, B at indexes 0 to 2,
        /// removing index 2 gives indexHint 2 == Count, so the forward scan is skipped. The
        /// backward scan takes index 1 and stops at A, and the one remaining B turns its explicit
        /// label off.
        /// </summary>
        private void UpdateLabelsForChannelsWithName( string channelName, int indexHint )
        {
            List<ChannelIdentifierViewModel> vms = new List<ChannelIdentifierViewModel>();

            int index = indexHint;
            while (index < m_items.Count)
            {
                ChannelIdentifierViewModel vm = m_items.Values[index++];

                if (vm.ChannelIdentifier.Name != channelName)
                    break;

                vms.Add(vm);
            }

            index = indexHint - 1;
            while (index >= 0)
            {
                ChannelIdentifierViewModel vm = m_items.Values[index--];

                if (vm.ChannelIdentifier.Name != channelName)
                    break;

                vms.Add(vm);
            }

            // A single match means the name is unique, so the plain label is enough.
            bool showExplicit = (vms.Count > 1);
            foreach (ChannelIdentifierViewModel vm in vms)
            {
                vm.ShowExplicitLabel = showExplicit;
            }
        }

        /// <summary>
        /// Raises one Reset instead of a Remove per item. Labels are not recomputed because every
        /// view model is dropped.
        /// </summary>
        public void Clear()
        {
            m_items.Clear();
            OnNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Reset));
        }

        // Direct addition of item isn't supported, the collection is maintained
        // internally. We still need to implement this method for the interface.
        public void Add(ChannelIdentifierViewModel item)
        {
            throw new NotSupportedException("Direct addition is not supported.");
        }

        internal bool Contains(ChannelIdentifier item)
        {
            return m_items.ContainsKey(item);
        }

        public bool Contains(ChannelIdentifierViewModel item)
        {
            return m_items.ContainsValue(item);
        }

        public void CopyTo(ChannelIdentifierViewModel[] array, int arrayIndex)
        {
            m_items.Values.CopyTo(array, arrayIndex);
        }

        public void Move(int oldIndex, int newIndex)
        {
            throw new NotSupportedException("Move is not supported.");
        }

        #endregion // Methods

        #region Properties

        public int Count
        {
            get { return m_items.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// Removal from the collection isn't supported, see above.
        /// </summary>
        public bool Remove(ChannelIdentifierViewModel item)
        {
            throw new NotSupportedException("Direct addition is not supported.");
        }

        #endregion // Properties

        #region IEnumerator

        public IEnumerator<ChannelIdentifierViewModel> GetEnumerator()
        {
            return m_items.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_items.Values.GetEnumerator();
        }

        #endregion // IEnumerator
    }
}
