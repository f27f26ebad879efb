// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public class ListBox : Primitives.Selector
	{
		public SelectionMode SelectionMode { get; set; }

		/// <summary>The item selected, as the one selection is kept.</summary>
		public Collections.IList SelectedItems => SelectedItem == null ? new object[0] : new[] { SelectedItem };
	}
}
