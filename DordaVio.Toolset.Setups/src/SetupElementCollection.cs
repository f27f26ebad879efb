using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A smart collection of setup elements of one kind: each item is created by <see cref="CreateItem"/> and persists
	/// itself (framed by its length, so that a misread is detected).
	/// </summary>
	/// <typeparam name="TData">The type of the items.</typeparam>
	/// <typeparam name="TSetupElement">The type of the setup element holding the collection.</typeparam>
	public abstract class SetupElementCollection<TData, TSetupElement> : SmartCollection<TData, TSetupElement>
		where TData : SetupElement
		where TSetupElement : SetupElement
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SetupElementCollection{TData, TSetupElement}"/> class.
		/// </summary>
		/// <param name="childrenHaveNames">true if the items are reached by name; otherwise by index.</param>
		/// <param name="supportUniqueChildNameHackForBackCompat">
		/// true if the items are reached by name although several may have the same name (as older setups allow):
		/// the second and later items of a name are told apart by a count.
		/// </param>
		protected SetupElementCollection(bool childrenHaveNames = false, bool supportUniqueChildNameHackForBackCompat = false)
			: base(childrenHaveNames || supportUniqueChildNameHackForBackCompat, null)
		{
			SupportsDuplicateChildNames = supportUniqueChildNameHackForBackCompat;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SetupElementCollection{TData, TSetupElement}"/> class.
		/// </summary>
		/// <param name="childrenHaveNames">true if the items are reached by name; otherwise by index.</param>
		/// <param name="onCollectionChanged">Called after each change of the collection.</param>
		protected SetupElementCollection(bool childrenHaveNames, Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
			: base(childrenHaveNames, onCollectionChanged)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SetupElementCollection{TData, TSetupElement}"/> class seeded with items.
		/// </summary>
		/// <param name="childrenHaveNames">true if the items are reached by name; otherwise by index.</param>
		/// <param name="onCollectionChanged">Called after each change of the collection.</param>
		/// <param name="items">The items the collection starts with.</param>
		/// <param name="isReadOnly">true if no items can be added or removed afterwards.</param>
		protected SetupElementCollection(bool childrenHaveNames, Action<NotifyCollectionChangedEventArgs> onCollectionChanged, IEnumerable<TData> items, bool isReadOnly)
			: base(childrenHaveNames, onCollectionChanged, items, isReadOnly)
		{
		}

		/// <summary>
		/// Creates an item; loading creates each item with this before reading its data. By default the item is made
		/// with the parameterless constructor of <typeparamref name="TData"/>.
		/// </summary>
		protected virtual TData CreateItem()
		{
			if (typeof(TData).IsAbstract || typeof(TData).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
				throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.UnknownPersistedType, typeof(TData).Name));
			return (TData)Activator.CreateInstance(typeof(TData), true);
		}

		protected override TData ReadItem(BinaryReader reader)
		{
			var item = CreateItem();
			var count = reader.ReadInt32();
			var position = reader.BaseStream.Position;
			item.Load(reader);
			if (reader.BaseStream.Position != position + count)
				throw new IOException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.InsufficientDataRead, item));
			return item;
		}

		protected override void WriteItem(BinaryWriter writer, TData item)
		{
			var sizePosition = writer.BaseStream.Position;
			writer.Write(0);
			var start = writer.BaseStream.Position;
			item.Persist(writer);
			var end = writer.BaseStream.Position;
			writer.BaseStream.Position = sizePosition;
			writer.Write((int)(end - start));
			writer.BaseStream.Position = end;
		}

		protected override TData GetDataFromSetupElement(SetupElement child)
		{
			return child as TData;
		}
	}
}
