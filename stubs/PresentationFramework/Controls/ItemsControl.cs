// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public class ItemsControl : Control
	{
		public Collections.IEnumerable ItemsSource { get; set; }

		public string DisplayMemberPath { get; set; } = string.Empty;
	}
}
