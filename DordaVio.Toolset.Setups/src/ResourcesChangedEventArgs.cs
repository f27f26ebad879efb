using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Data of the <see cref="Setup.ResourcesChanged"/> event: the keys of the resources added to and removed from the
	/// setup since the last notification. Handlers may list elements that need validating as a result.
	/// </summary>
	public sealed class ResourcesChangedEventArgs : EventArgs
	{
		private readonly List<ResourceKey> m_added = new List<ResourceKey>();
		private readonly List<ResourceKey> m_removed = new List<ResourceKey>();
		private readonly List<SetupElement> m_affectedElements = new List<SetupElement>();

		internal ResourcesChangedEventArgs(Type resourceType)
		{
			ResourceType = resourceType ?? throw new ArgumentNullException(nameof(resourceType));
		}

		/// <summary>Gets the type of the keys that changed (one notification is raised for each key type).</summary>
		public Type ResourceType { get; }

		/// <summary>Gets the keys of the added resources.</summary>
		public ICollection<ResourceKey> Added => m_added.AsReadOnly();

		/// <summary>Gets the keys of the removed resources.</summary>
		public ICollection<ResourceKey> Removed => m_removed.AsReadOnly();

		/// <summary>Gets a value indicating whether a key of exactly the given type was added or removed.</summary>
		public bool ContainsType<TKey>() where TKey : ResourceKey
		{
			return m_added.Concat(m_removed).Any(key => key.GetType() == typeof(TKey));
		}

		/// <summary>Lists an element to be validated once the change has been handled.</summary>
		public void Add(SetupElement element)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));
			m_affectedElements.Add(element);
		}

		internal IEnumerable<SetupElement> AffectedElements => m_affectedElements;

		internal void RegisterAddedResource(ResourceKey key)
		{
			m_added.Add(key);
		}

		internal void RegisterRemovedResource(ResourceKey key)
		{
			m_removed.Add(key);
		}
	}
}
