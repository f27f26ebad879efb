// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public class FrameworkElement : UIElement
	{
		public object DataContext { get; set; }

		public double Width { get; set; } = double.NaN;

		public double Height { get; set; } = double.NaN;

		public object Tag { get; set; }

		public string Name { get; set; }

		public event RoutedEventHandler Loaded;

		public event RoutedEventHandler Unloaded;
	}
}
