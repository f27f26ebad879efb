// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	public static class ApplicationCommands
	{
		public static RoutedUICommand Close { get; } = new RoutedUICommand("Close", "Close", typeof(ApplicationCommands));

		public static RoutedUICommand Save { get; } = new RoutedUICommand("Save", "Save", typeof(ApplicationCommands));

		public static RoutedUICommand SaveAs { get; } = new RoutedUICommand("Save As", "SaveAs", typeof(ApplicationCommands));

		public static RoutedUICommand Undo { get; } = new RoutedUICommand("Undo", "Undo", typeof(ApplicationCommands));

		public static RoutedUICommand Delete { get; } = new RoutedUICommand("Delete", "Delete", typeof(ApplicationCommands));
	}
}
