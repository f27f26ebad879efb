// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	public static class CommandManager
	{
		public static event EventHandler RequerySuggested;

		public static void InvalidateRequerySuggested()
		{
			RequerySuggested?.Invoke(null, EventArgs.Empty);
		}
	}
}
