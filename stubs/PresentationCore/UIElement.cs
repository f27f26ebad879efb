// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
	public class UIElement : Visual, IInputElement
	{
		public Visibility Visibility { get; set; }

		public bool IsEnabled { get; set; } = true;

		public CommandBindingCollection CommandBindings { get; } = new CommandBindingCollection();

		public event MouseButtonEventHandler PreviewMouseDown;

		protected virtual void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
		}

		protected virtual void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
		}
	}
}
