// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public abstract class Panel : FrameworkElement
	{
		public UIElementCollection Children { get; } = new UIElementCollection();
	}
}
