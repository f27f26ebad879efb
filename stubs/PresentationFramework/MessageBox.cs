// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	/// <summary>No message box can be shown here: a test that reaches one fails with the message it would show.</summary>
	public static class MessageBox
	{
		public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
		{
			throw new InvalidOperationException("A message box would be shown: " + messageBoxText);
		}

		public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
		{
			throw new InvalidOperationException("A message box would be shown: " + messageBoxText);
		}
	}
}
