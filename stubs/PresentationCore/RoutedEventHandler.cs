// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows
{
	public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
}
