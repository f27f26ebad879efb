using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A compilation cache holding information by resource key (e.g. the events of a setup), filled by the resources
	/// while they are in use and read when the setup is compiled.
	/// </summary>
	/// <typeparam name="TKey">The type of key.</typeparam>
	/// <typeparam name="TInformation">The type of information kept per key.</typeparam>
	public class InformationCacheDictionary<TKey, TInformation> : InformationCacheDictionary, IDictionary<TKey, TInformation>
		where TKey : ResourceKey
	{
		private readonly Dictionary<TKey, TInformation> m_contents = new Dictionary<TKey, TInformation>(ResourceKeyComparer<TKey>.Default);

		protected InformationCacheDictionary()
			: base(typeof(TKey))
		{
		}

		/// <summary>Initializes a new instance holding the contents of another cache.</summary>
		protected InformationCacheDictionary(InformationCacheDictionary<TKey, TInformation> original)
			: this()
		{
			if (original != null)
			{
				foreach (var pair in original.m_contents)
					m_contents.Add(pair.Key, pair.Value);
			}
		}

		protected override void OnPrepareForCompilation()
		{
		}

		public TInformation this[TKey key]
		{
			get => m_contents[key];
			set => m_contents[key] = value;
		}

		public ICollection<TKey> Keys => m_contents.Keys;

		public ICollection<TInformation> Values => m_contents.Values;

		public int Count => m_contents.Count;

		public bool IsReadOnly => false;

		/// <summary>Adds the information of a key; information already held for the key (of a duplicate resource) is replaced.</summary>
		public void Add(TKey key, TInformation value) => m_contents[key] = value;

		public bool ContainsKey(TKey key) => m_contents.ContainsKey(key);

		public bool Remove(TKey key) => m_contents.Remove(key);

		/// <summary>Removes the information of a key if it is still the given one (not replaced by another resource's).</summary>
		/// <returns>true if the information was removed.</returns>
		public bool Remove(TKey key, TInformation value)
		{
			return m_contents.TryGetValue(key, out var current) && EqualityComparer<TInformation>.Default.Equals(current, value) && m_contents.Remove(key);
		}

		public bool TryGetValue(TKey key, out TInformation value) => m_contents.TryGetValue(key, out value);

		public void Clear() => m_contents.Clear();

		void ICollection<KeyValuePair<TKey, TInformation>>.Add(KeyValuePair<TKey, TInformation> item) => ((ICollection<KeyValuePair<TKey, TInformation>>)m_contents).Add(item);

		bool ICollection<KeyValuePair<TKey, TInformation>>.Contains(KeyValuePair<TKey, TInformation> item) => ((ICollection<KeyValuePair<TKey, TInformation>>)m_contents).Contains(item);

		void ICollection<KeyValuePair<TKey, TInformation>>.CopyTo(KeyValuePair<TKey, TInformation>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TInformation>>)m_contents).CopyTo(array, arrayIndex);

		bool ICollection<KeyValuePair<TKey, TInformation>>.Remove(KeyValuePair<TKey, TInformation> item) => ((ICollection<KeyValuePair<TKey, TInformation>>)m_contents).Remove(item);

		public IEnumerator<KeyValuePair<TKey, TInformation>> GetEnumerator() => m_contents.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => m_contents.GetEnumerator();
	}
}
