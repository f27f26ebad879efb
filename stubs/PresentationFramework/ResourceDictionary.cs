// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Windows
{
	public class ResourceDictionary
	{
		private readonly Dictionary<object, object> m_resources = new Dictionary<object, object>();

		public object this[object key]
		{
			get { return m_resources.TryGetValue(key, out object value) ? value : null; }
			set { m_resources[key] = value; }
		}

		/// <summary>
		/// The compiled XAML that a source names is not read (nothing is drawn here), as with Application.LoadComponent.
		/// </summary>
		public Uri Source { get; set; }

		public Collection<ResourceDictionary> MergedDictionaries { get; } = new Collection<ResourceDictionary>();

		public void Add(object key, object value)
		{
			m_resources.Add(key, value);
		}

		public bool Contains(object key)
		{
			return m_resources.ContainsKey(key);
		}
	}
}
