// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows
{
	public class RoutedEventArgs : EventArgs
	{
		public bool Handled { get; set; }

		public object Source { get; set; }

		public object OriginalSource { get; set; }
	}
}
