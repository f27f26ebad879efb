// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public class FrameworkElement
	{
		public object DataContext { get; set; }

		public string Name { get; set; } = string.Empty;

		public double Width { get; set; }

		public double Height { get; set; }
	}
}
