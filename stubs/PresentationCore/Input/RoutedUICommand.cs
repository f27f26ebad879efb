// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	public class RoutedUICommand : RoutedCommand
	{
		public RoutedUICommand()
		{
		}

		public RoutedUICommand(string text, string name, Type ownerType)
			: base(name, ownerType)
		{
			Text = text;
		}

		public string Text { get; set; }
	}
}
