using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A list held by a smart property of a setup element: edits are recorded for undo, items that are setup elements
	/// follow the parent (setup, usage, enabled state), and the list persists itself item by item.
	/// </summary>
	/// <typeparam name="TData">The type of the items.</typeparam>
	/// <typeparam name="TSetupElement">The type of the setup element holding the collection.</typeparam>
	public abstract class SmartCollection<TData, TSetupElement> : IList<TData>, IReadOnlyList<TData>, INotifyCollectionChanged
		where TSetupElement : SetupElement
	{
		private const int s_currentVersion = 1;
		private static readonly bool s_itemsAreSetupElements = typeof(SetupElement).IsAssignableFrom(typeof(TData));

		private readonly List<TData> m_items = new List<TData>();
		private readonly bool m_childrenHaveNames;
		private readonly Action<NotifyCollectionChangedEventArgs> m_onCollectionChanged;
		private bool m_isReadOnly;
		private bool m_isEnabled = true;
		private bool m_inUse;
		private bool m_isPersistedByParent = true;
		private Setup m_setup;

		/// <summary>
		/// Initializes a new instance of the <see cref="SmartCollection{TData, TSetupElement}"/> class.
		/// </summary>
		/// <param name="childrenHaveNames">true if the items are reached by name (their URI names); otherwise they are reached by index.</param>
		/// <param name="onCollectionChanged">Called after each change of the collection; may be null.</param>
		protected SmartCollection(bool childrenHaveNames, Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
		{
			m_childrenHaveNames = childrenHaveNames;
			m_onCollectionChanged = onCollectionChanged;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SmartCollection{TData, TSetupElement}"/> class seeded with items.
		/// </summary>
		/// <param name="childrenHaveNames">true if the items are reached by name; otherwise by index.</param>
		/// <param name="onCollectionChanged">Called after each change of the collection; may be null.</param>
		/// <param name="items">The items the collection starts with.</param>
		/// <param name="isReadOnly">true if no items can be added or removed afterwards.</param>
		protected SmartCollection(bool childrenHaveNames, Action<NotifyCollectionChangedEventArgs> onCollectionChanged, IEnumerable<TData> items, bool isReadOnly)
			: this(childrenHaveNames, onCollectionChanged)
		{
			if (items != null)
				m_items.AddRange(items);
			m_isReadOnly = isReadOnly;
		}

		/// <summary>
		/// Gets or sets a value indicating whether items with the same name are told apart by their position in their
		/// URI names (older setups hold such items, e.g. rate entries of the same channel).
		/// </summary>
		protected bool SupportsDuplicateChildNames { get; set; }

		/// <summary>Reads one item written by <see cref="WriteItem"/>.</summary>
		protected abstract TData ReadItem(BinaryReader reader);

		/// <summary>Writes one item.</summary>
		protected abstract void WriteItem(BinaryWriter writer, TData item);

		/// <summary>Gets the item that a child setup element stands for, or the default when it stands for none.</summary>
		protected virtual TData GetDataFromSetupElement(SetupElement child)
		{
			return default(TData);
		}

		/// <summary>Gets the name of an item, used in URIs when the children have names.</summary>
		protected virtual string GetChildName(TData item)
		{
			return null;
		}

		/// <summary>Adds the items read by <see cref="Load"/>.</summary>
		protected virtual void AddLoadedItems(List<TData> newItems)
		{
			foreach (var item in newItems)
				InsertCore(m_items.Count, item);
		}

		/// <summary>Empties the collection before items are loaded into it.</summary>
		protected virtual void PrepareForLoad()
		{
			foreach (var item in m_items.ToList())
				RemoveCore(item);
		}

		/// <summary>Called after each change of the collection.</summary>
		protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			m_onCollectionChanged?.Invoke(args);
			CollectionChanged?.Invoke(this, args);
		}

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		/// <summary>Gets the setup element that holds this collection.</summary>
		public TSetupElement Parent { get; private set; }

		/// <summary>Gets a value indicating whether items can be added or removed.</summary>
		public bool IsReadOnly => m_isReadOnly;

		public int Count => m_items.Count;

		public TData this[int index]
		{
			get => m_items[index];
			set => throw new NotSupportedException();
		}

		public int IndexOf(TData item) => m_items.IndexOf(item);

		public bool Contains(TData item) => m_items.Contains(item);

		public void CopyTo(TData[] array, int arrayIndex) => m_items.CopyTo(array, arrayIndex);

		public IEnumerator<TData> GetEnumerator() => m_items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();

		void ICollection<TData>.Add(TData item) => AddItem(item);

		void IList<TData>.Insert(int index, TData item) => InsertItem(index, item);

		void IList<TData>.RemoveAt(int index) => RemoveItem(m_items[index]);

		bool ICollection<TData>.Remove(TData item) => RemoveItem(item);

		void ICollection<TData>.Clear() => ClearItems();

		/// <summary>Removes the given item.</summary>
		/// <returns>true if the item was in the collection.</returns>
		public bool Remove(TData item)
		{
			if (IsReadOnly)
				throw new NotEditableException();
			return RemoveItem(item);
		}

		/// <summary>Removes the item at the given position.</summary>
		public void RemoveAt(int index)
		{
			if (IsReadOnly)
				throw new NotEditableException();
			RemoveItems(new[] { m_items[index] }, index, false);
		}

		/// <summary>Gets a value indicating whether the collection has a fixed size (it is read-only).</summary>
		public bool IsFixedSize => IsReadOnly;

		/// <summary>Removes all items.</summary>
		public void Clear()
		{
			if (IsReadOnly)
				throw new NotEditableException();
			ClearItems();
		}

		/// <summary>Exchanges the items at two positions.</summary>
		public void Swap(int index1, int index2)
		{
			if (IsReadOnly)
				throw new NotEditableException();
			Swap(index1, index2, true);
		}

		/// <summary>Searches the (sorted) items for an item.</summary>
		/// <returns>The index of the item, or the bitwise complement of the position it would be inserted at.</returns>
		protected int BinarySearch(TData item, IComparer<TData> comparer)
		{
			return m_items.BinarySearch(item, comparer);
		}

		/// <summary>Searches the items, sorted by what <paramref name="compare"/> compares, for an item that compares as 0.</summary>
		/// <param name="compare">Compares an item with the searched value: negative when the item sorts before it.</param>
		/// <param name="value">The item found, or the default.</param>
		/// <returns>true if an item was found.</returns>
		protected bool TryGetValue(Func<TData, int> compare, out TData value)
		{
			if (compare == null)
				throw new ArgumentNullException(nameof(compare));
			int low = 0, high = m_items.Count - 1;
			while (low <= high)
			{
				var middle = low + ((high - low) >> 1);
				var result = compare(m_items[middle]);
				if (result == 0)
				{
					value = m_items[middle];
					return true;
				}
				if (result < 0)
					low = middle + 1;
				else
					high = middle - 1;
			}
			value = default(TData);
			return false;
		}

		/// <summary>Gets an undo token of the parent's setup, or null when the collection is not part of a setup yet.</summary>
		protected UndoRedoToken GetUndoToken(string label)
		{
			return Parent?.GetUndoToken(label);
		}

		/// <summary>Adds an item at the end.</summary>
		protected void AddItem(TData item)
		{
			InsertItems(new[] { item }, m_items.Count, false);
		}

		/// <summary>Adds items at the end.</summary>
		protected void AddItemRange(IList<TData> items)
		{
			if (items == null)
				throw new ArgumentNullException(nameof(items));
			if (items.Count > 0)
				InsertItems(items, m_items.Count, false);
		}

		/// <summary>Inserts an item at the given position.</summary>
		protected void InsertItem(int index, TData item)
		{
			InsertItems(new[] { item }, index, false);
		}

		/// <summary>Removes an item.</summary>
		/// <returns>true if the item was in the collection.</returns>
		protected bool RemoveItem(TData item)
		{
			var index = m_items.IndexOf(item);
			if (index < 0)
				return false;
			RemoveItems(new[] { item }, index, false);
			return true;
		}

		/// <summary>Removes the given items (those in the collection) as one change.</summary>
		protected void RemoveItemRange(IEnumerable<TData> items)
		{
			if (items == null)
				throw new ArgumentNullException(nameof(items));
			var present = items.Where(m_items.Contains).Distinct().ToList();
			if (present.Count == 0)
				return;
			using (GetUndoToken(CollectionData != null ? CollectionData.RemoveUndoTokenName : "Items removed"))
			{
				foreach (var item in present)
					RemoveItem(item);
			}
		}

		/// <summary>Removes all items.</summary>
		protected void ClearItems()
		{
			if (m_items.Count > 0)
			{
				using (GetUndoToken(CollectionData != null ? CollectionData.ClearUndoTokenName : "Collection cleared"))
					RemoveItems(m_items.ToList(), 0, false);
			}
		}

		/// <summary>Replaces the item at the given position.</summary>
		protected void ReplaceItem(int index, TData newItem)
		{
			ReplaceItem(newItem, m_items[index], index, false);
		}

		internal ISmartCollectionPropertyData<TSetupElement, TData> CollectionData { get; set; }

		internal void InsertItems(IList<TData> items, int index, bool isUndoRedo)
		{
			var list = items.ToList();
			using (var token = isUndoRedo ? null : GetUndoToken(CollectionData != null ? CollectionData.InsertUndoTokenName : "Item inserted"))
			{
				for (var i = 0; i < list.Count; i++)
					InsertCore(index + i, list[i]);
				if (!isUndoRedo)
				{
					RecordChange(token, new SmartCollectionPropertyAddRemoveUndoAction<TSetupElement, TData>(this, list, index, false));
					FireCollectionChanged(list.Count == 1
						? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, list[0], index)
						: new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
				}
			}
		}

		internal void RemoveItems(IList<TData> items, int index, bool isUndoRedo)
		{
			var list = items.ToList();
			using (var token = isUndoRedo ? null : GetUndoToken(CollectionData != null ? CollectionData.RemoveUndoTokenName : "Item removed"))
			{
				foreach (var item in list)
					RemoveCore(item);
				if (!isUndoRedo)
				{
					RecordChange(token, new SmartCollectionPropertyAddRemoveUndoAction<TSetupElement, TData>(this, list, index, true));
					FireCollectionChanged(list.Count == 1
						? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, list[0], index)
						: new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
				}
			}
		}

		internal void ReplaceItem(TData newItem, TData oldItem, int index, bool isUndoRedo)
		{
			using (var token = isUndoRedo ? null : GetUndoToken(CollectionData != null ? CollectionData.ReplaceUndoTokenName : "Item replaced"))
			{
				RemoveCore(oldItem);
				InsertCore(index, newItem);
				if (!isUndoRedo)
				{
					// The action swaps its two items on each apply, so it starts with the item to put back on undo as "new".
					RecordChange(token, new SmartCollectionPropertyReplaceUndoAction<TSetupElement, TData>(this, newItem, oldItem, index));
					FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItem, oldItem, index));
				}
			}
		}

		internal void Move(int oldIndex, int newIndex, bool isUndoRedo)
		{
			var item = m_items[oldIndex];
			m_items.RemoveAt(oldIndex);
			m_items.Insert(newIndex, item);
		}

		internal void Swap(int index1, int index2, bool recordUndo)
		{
			using (var token = recordUndo ? GetUndoToken(CollectionData != null ? CollectionData.SwapUndoTokenName : "Items swapped") : null)
			{
				var item = m_items[index1];
				m_items[index1] = m_items[index2];
				m_items[index2] = item;
				if (recordUndo)
				{
					RecordChange(token, new SmartCollectionSwapUndoAction<TSetupElement, TData>(this, index1, index2));
					FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, m_items[index2], index2, index1));
				}
			}
		}

		internal void FireCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			OnCollectionChanged(args);
		}

		/// <summary>
		/// Records an edit on the parent for undo (when it is part of a setup) and marks the property for validation.
		/// </summary>
		private void RecordChange(UndoRedoToken token, UndoRedoAction action)
		{
			if (Parent == null)
				return;
			var property = CollectionData?.SmartProperty;
			if (token != null && (CollectionData == null || CollectionData.ParticipateInUndo))
				Parent.AddUndoActionInternal(action, token);
			if (property != null)
				property.MarkNeedsValidationAndUnsavedChanges(Parent);
			else
				Parent.MarkAsHavingUnsavedChanges();
		}

		private void InsertCore(int index, TData item)
		{
			m_items.Insert(index, item);
			if (CollectionData != null && CollectionData.HasChangeHandlers && Parent != null)
				CollectionData.AddChangeHandler(item, Parent);
			if (item is SetupElement element)
			{
				// An item of a collection that is not persisted is marked so before it is attached, so its own
				// unsaved state (a new item's) does not mark the holder.
				if (!m_isPersistedByParent)
					element.SetNotPersistedByParent();
				if (Parent != null)
					element.Parent = Parent;
				if (!m_isEnabled)
					element.InternalSetIsEnabled(false);
				if (m_setup != null)
					element.Setup = m_setup;
				element.InUse = m_inUse;
			}
		}

		private void RemoveCore(TData item)
		{
			if (!m_items.Remove(item))
				return;
			if (CollectionData != null && CollectionData.HasChangeHandlers && Parent != null)
				CollectionData.RemoveChangeHandler(item, Parent);
			if (item is SetupElement element)
			{
				element.InUse = false;
				element.Parent = null;
			}
		}

		internal void SetParent(TSetupElement parent)
		{
			Parent = parent;
			foreach (var item in m_items)
			{
				if (item is SetupElement element)
					element.Parent = parent;
				if (CollectionData != null && CollectionData.HasChangeHandlers && parent != null)
					CollectionData.AddChangeHandler(item, parent);
			}
		}

		internal void Lock()
		{
			m_isReadOnly = true;
		}

		internal void InternalSetIsEnabled(bool isEnabled)
		{
			m_isEnabled = isEnabled;
			foreach (var element in m_items.OfType<SetupElement>())
				element.InternalSetIsEnabled(isEnabled);
		}

		internal void SetUsage(bool isInUse)
		{
			m_inUse = isInUse;
			foreach (var element in m_items.OfType<SetupElement>())
				element.InUse = isInUse;
		}

		internal void SetNotPersistedByParent()
		{
			m_isPersistedByParent = false;
			foreach (var element in m_items.OfType<SetupElement>())
				element.SetNotPersistedByParent();
		}

		internal void SetSetup(Setup setup)
		{
			m_setup = setup;
			foreach (var element in m_items.OfType<SetupElement>())
				element.Setup = setup;
		}

		internal IEnumerable<ValidationResult> Validate(ListValidation<TData, TSetupElement> validation)
		{
			var results = validation != null ? validation.Validate(Parent, this).ToList() : new List<ValidationResult>();
			if (s_itemsAreSetupElements)
			{
				foreach (var element in m_items.OfType<SetupElement>())
					element.Validate();
			}
			return results;
		}

		internal string GetNameForElement(SetupElement element)
		{
			var item = GetDataFromSetupElement(element);
			var index = m_items.IndexOf(item);
			if (index < 0)
				return null;
			if (SupportsDuplicateChildNames)
			{
				var name = GetChildName(item);
				var earlier = m_items.Take(index).Count(other => GetChildName(other) == name);
				return earlier == 0 ? name : string.Format(CultureInfo.InvariantCulture, "{0}[{1}]", name, earlier);
			}
			return m_childrenHaveNames ? GetChildName(item) : index.ToString(CultureInfo.InvariantCulture);
		}

		internal bool IsSetupElementAChild(SetupElement child)
		{
			return m_items.OfType<SetupElement>().Contains(child);
		}

		internal SetupElement GetElementFromName(string itemName, string internalUriName)
		{
			var elements = m_items.OfType<SetupElement>();
			if (!string.IsNullOrEmpty(internalUriName))
				elements = elements.Where(e => e.GetInternalUriName() == internalUriName);
			foreach (var element in elements)
			{
				if (GetNameForElement(element) == itemName)
					return element;
			}
			return null;
		}

		internal void Load(BinaryReader reader)
		{
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);
			PrepareForLoad();
			var count = reader.ReadInt32();
			var newItems = new List<TData>(count);
			for (var i = 0; i < count; i++)
			{
				var item = ReadItem(reader);
				// An item of a type no longer known reads as null and is dropped.
				if (item != null)
					newItems.Add(item);
			}
			AddLoadedItems(newItems);
		}

		internal void Persist(BinaryWriter writer)
		{
			writer.Write(s_currentVersion);
			writer.Write(m_items.Count);
			foreach (var item in m_items)
				WriteItem(writer, item);
		}
	}
}
