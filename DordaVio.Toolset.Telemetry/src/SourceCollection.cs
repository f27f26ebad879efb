using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// A collection class that stores telemetry sources.
	/// </summary>
	/// <allowreentrantcalls>false</allowreentrantcalls>
	/// <allowresponseprocessing>false</allowresponseprocessing>
	public sealed class SourceCollection
		: ICollection<Source>, INotifyCollectionChanged
	{
		/// <summary>
		/// Initializes a new instance of the SourceCollection class.
		/// </summary>
		internal SourceCollection()
		{
		}

		/// <summary>
		/// Initializes a new instance of the SourceCollection class.
		/// </summary>
		///
		/// <param name="reader">The binary reader that can be used to retrieve
		/// persistent data.</param>
		internal SourceCollection(BinaryReader reader)
		{
			// This constructor does not check the reader for null; a null reader fails on the
			// first read.
			int version = reader.ReadInt32();
			if (version > s_currentVersion)
			{
				throw new PersistenceVersionTooNewException(
					Resources.PersistenceVersionTooNew);
			}
			// A stored count of zero or less creates no sources.
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				// Each source is preceded by its type tag, so the correct class can be built
				// before its own data is read.
				SourceType type = reader.ReadEnum<SourceType>();
				// An unknown type tag throws, and the rest of the stream is not read.
				Source item = CreateSource(type);
				item.Load(reader);
				// Items are added straight to the list, so loading raises no CollectionChanged
				// events.
				m_sources.Add(item);
			}
		}

		/// <summary>
		/// Writes all persistent data stored in the provided set.
		/// </summary>
		///
		/// <param name="writer">Binary writer to write data to.</param>
		internal void Persist(BinaryWriter writer)
		{
			// Must write the same layout the loading constructor reads: version, count, then a
			// type tag and data for each source.
			writer.Write(s_currentVersion);
			writer.Write(Count);
			foreach (var source in m_sources)
			{
				writer.Write(source.SourceType);
				// A DummyRadio in the collection makes this call throw NotSupportedException
				// partway through the stream.
				source.Save(writer);
			}
		}

		/// <summary>
		/// Create a telemetry source of the specified type.
		/// </summary>
		///
		/// <param name="type">The type of the source to be created.</param>
		///
		/// <returns>A new instance of a default sub type.</returns>
		///
		/// <exception cref="UnexpectedEnumValueException"><paramref
		/// name="type"/> is not a known value.</exception>
		public Source Create(SourceType type)
		{
			Source source = CreateSource(type);

			Radio radio = source as Radio;
			if (radio != null)
			{
				// Only existing radio names are considered, so the new name is unique among radios
				// but may match the name of a server source.
				string newName = NumberedNameGenerator.Generate(
					Resources.DefaultSourceNamePrefix,
					m_sources.OfType<Radio>().Select(x => x.Name));

				radio.Name = newName;
			}

			// The new source is not added to the collection; the caller must call Add.
			return source;
		}

		/// <summary>
		/// Create a telemetry source of the specified type.
		/// </summary>
		///
		/// <param name="type">The type of the source to be created.</param>
		///
		/// <returns>A new instance of the specified source.</returns>
		///
		/// <exception cref="UnexpectedEnumValueException"><paramref
		/// name="type"/> is not a known value.</exception>
		private static Source CreateSource(SourceType type)
		{
			Source source;
			switch (type)
			{
				case SourceType.P192SRadio: source = new P192SSerialRadio(); break;
				case SourceType.P900Radio: source = new P900SerialRadio(); break;
				case SourceType.CustomSerialRadio: source = new CustomSerialRadio(); break;
				case SourceType.CustomEthernetRadio: source = new CustomEthernetRadio(); break;
				case SourceType.UdpEthernetRadio: source = new UdpEthernetRadio(); break;
				case SourceType.ToolsetServer: source = new ToolsetServerSource(); break;
				case SourceType.GsmSerialRadio: source = new GsmSerialRadio(); break;
				default: throw new UnexpectedEnumValueException("type", (int)type,
					typeof(SourceType));
			}
			return source;
		}

		/// <summary>
		/// Adds an item to the <see cref="ICollection&lt;T&gt;"/>.
		/// </summary>
		///
		/// <param name="item">The object to add to the
		/// <see cref="ICollection&lt;T&gt;"/>.</param>
		///
		/// <exception cref="NotSupportedException">The <see
		/// cref="ICollection&lt;T&gt;"/> is read-only.</exception>
		public void Add(Source item)
		{
			if (item == null)
				{ throw new ArgumentNullException("item"); }

			// Checks only that the value is a defined SourceType member; a DummyRadio, which
			// reports UdpEthernetRadio, passes this check.
			var supportedTypes = from object type in Enum.GetValues(typeof(SourceType))
								 select (SourceType)type;

			if (!supportedTypes.Contains(item.SourceType))
			{
				throw new ArgumentException("This type of source is not supported",
					"item");
			}

			// Duplicates are not rejected; the same instance can be added twice.
			m_sources.Add(item);
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(
				NotifyCollectionChangedAction.Add, item));
		}

		/// <summary>
		/// Removes all items from the <see cref="ICollection&lt;T&gt;"/>.
		/// </summary>
		///
		/// <exception cref="NotSupportedException">The <see
		/// cref="ICollection&lt;T&gt;"/> is read-only.</exception>
		public void Clear()
		{
			// The old items are copied before clearing so the Remove event can still report them.
			IList oldItems = new List<Source>(m_sources);
			m_sources.Clear();
			// Reported as one Remove of all items rather than a Reset; an empty collection still
			// raises the event, with an empty list.
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(
				action: NotifyCollectionChangedAction.Remove,
				changedItems: oldItems, startingIndex: 0));
		}

		/// <summary>
		/// Determines whether the <see cref="ICollection&lt;T&gt;"/> contains a
		/// specific value.
		/// </summary>
		///
		/// <param name="item">The object to locate in the <see
		/// cref="ICollection&lt;T&gt;"/>.</param>
		///
		/// <returns>true if item is found in the <see
		/// cref="ICollection&lt;T&gt;"/>; otherwise, false.</returns>
		public bool Contains(Source item)
		{
			return m_sources.Contains(item);
		}

		/// <summary>
		/// Copies the elements of the <see cref="ICollection&lt;T&gt;"/> to an
		/// <see cref="Array"/>, starting at a particular
		/// <see cref="Array"/> index.
		/// </summary>
		///
		/// <param name="array">The one-dimensional <see cref="Array"/> that is
		/// the destination of the elements copied from
		/// <see cref="ICollection&lt;T&gt;"/>. The <see cref="Array"/> must
		/// have zero-based indexing.</param>
		/// <param name="arrayIndex">The zero-based index in array at which
		/// copying begins.</param>
		public void CopyTo(Source[] array, int arrayIndex)
		{
			m_sources.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Gets the number of elements contained in the
		/// <see cref="ICollection&lt;T&gt;"/>.
		/// </summary>
		///
		/// <value>Number of collection elements.</value>
		public int Count
		{
			get { return m_sources.Count; }
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="ICollection&lt;T&gt;"/>
		///  is read-only.
		/// </summary>
		///
		/// <value>True if the collection is read-only, false otherwise.</value>
		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Removes the first occurrence of a specific object from the
		/// <see cref="ICollection&lt;T&gt;"/>.
		/// </summary>
		///
		/// <param name="item">The object to remove from the
		/// <see cref="ICollection&lt;T&gt;"/>.</param>
		///
		/// <returns>true if item was successfully removed from the
		/// <see cref="ICollection&lt;T&gt;"/>; otherwise, false.
		/// This method also returns false if item is not found in the
		/// original <see cref="ICollection&lt;T&gt;"/>.</returns>
		///
		/// <exception cref="NotSupportedException">The <see
		/// cref="ICollection&lt;T&gt;"/> is read-only.</exception>
		public bool Remove(Source item)
		{
			bool result = m_sources.Remove(item);
			if (result)
			{
				OnCollectionChanged(new NotifyCollectionChangedEventArgs(
					action: NotifyCollectionChangedAction.Remove,
					changedItem: item));
			}
			return result;
		}

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		///
		/// <returns>An IEnumerator that can be used to iterate through the
		/// collection.</returns>
		public IEnumerator<Source> GetEnumerator()
		{
			return m_sources.GetEnumerator();
		}

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		///
		/// <returns>An IEnumerator that can be used to iterate through the
		/// collection.</returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_sources.GetEnumerator();
		}

		/// <summary>
		/// Occurs when the collection changes.
		/// </summary>
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		/// <summary>
		/// Raises the CollectionChanged event.
		/// </summary>
		///
		/// <param name="args">A object containing event arguments.</param>
		private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			if (CollectionChanged != null)
			{
				CollectionChanged(this, args);
			}
		}

		/// <summary>
		/// The current version number of this class.
		/// </summary>
		private const int s_currentVersion = 2;

		/// <summary>
		/// Stores the list of telemetry sources.
		/// </summary>
		private readonly List<Source> m_sources = new List<Source>();
	}
}
