// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	/// <summary>
	/// No one can answer a message box here: showing one fails with its text.
	/// </summary>
	public sealed class MessageBox
	{
		public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
		{
			return Show(messageBoxText, caption, button, icon, MessageBoxResult.None);
		}

		public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
		{
			return Show(messageBoxText, caption, button, icon, defaultResult);
		}

		public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
		{
			return Show(messageBoxText, caption, button, icon, MessageBoxResult.None);
		}

		public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
		{
			throw new InvalidOperationException("A message box would be shown: " + caption + ": " + messageBoxText);
		}
	}
}
