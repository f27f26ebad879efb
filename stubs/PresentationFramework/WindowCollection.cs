// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections;
using System.Collections.Generic;

namespace System.Windows
{
	/// <summary>The windows of the application that are shown.</summary>
	public sealed class WindowCollection : ICollection
	{
		private readonly List<Window> m_windows = new List<Window>();

		public int Count => m_windows.Count;

		public bool IsSynchronized => false;

		public object SyncRoot => m_windows;

		public Window this[int index] => m_windows[index];

		public void CopyTo(Array array, int index) => ((ICollection)m_windows).CopyTo(array, index);

		public IEnumerator GetEnumerator() => m_windows.ToArray().GetEnumerator();

		internal void Add(Window window) => m_windows.Add(window);

		// By reference: Mono's DependencyObject.Equals is not implemented.
		internal void Remove(Window window) => m_windows.RemoveAll(shown => ReferenceEquals(shown, window));
	}
}
