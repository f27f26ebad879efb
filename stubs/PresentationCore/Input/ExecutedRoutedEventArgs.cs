// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	public sealed class ExecutedRoutedEventArgs : RoutedEventArgs
	{
		public ICommand Command { get; }

		public object Parameter { get; }
	}
}
