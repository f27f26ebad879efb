// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public class Window : FrameworkElement
	{
		public Window Owner { get; set; }

		public string Title { get; set; }

		public WindowState WindowState { get; set; }
	}
}
