// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Collections;
using System.Collections.Generic;

namespace System.Windows
{
	/// <summary>
	/// The application's open windows, in the order they were created.
	/// </summary>
	public sealed class WindowCollection : ICollection
	{
		private readonly List<Window> m_windows = new List<Window>();

		public int Count => m_windows.Count;

		public Window this[int index] => m_windows[index];

		bool ICollection.IsSynchronized => false;

		object ICollection.SyncRoot => m_windows;

		public void CopyTo(Window[] array, int index) => m_windows.CopyTo(array, index);

		void ICollection.CopyTo(Array array, int index) => ((ICollection)m_windows).CopyTo(array, index);

		public IEnumerator GetEnumerator() => m_windows.ToArray().GetEnumerator();

		internal void Add(Window window) => m_windows.Add(window);

		// By reference: Mono's DependencyObject has no equality.
		internal void Remove(Window window) => m_windows.RemoveAll(w => ReferenceEquals(w, window));
	}
}
