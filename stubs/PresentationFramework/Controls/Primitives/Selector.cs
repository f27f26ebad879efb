// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls.Primitives
{
	public abstract class Selector : ItemsControl
	{
		public object SelectedItem { get; set; }
	}
}
