// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Controls
{
	/// <summary>
	/// The children of a panel, in the order they were added.
	/// </summary>
	public class UIElementCollection : IEnumerable
	{
		private readonly List<UIElement> m_elements = new List<UIElement>();

		public int Count => m_elements.Count;

		public UIElement this[int index] => m_elements[index];

		public virtual int Add(UIElement element)
		{
			m_elements.Add(element ?? throw new ArgumentNullException(nameof(element)));
			return m_elements.Count - 1;
		}

		public IEnumerator GetEnumerator() => m_elements.GetEnumerator();
	}
}
