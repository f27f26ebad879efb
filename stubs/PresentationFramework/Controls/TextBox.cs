// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public class TextBox : Primitives.TextBoxBase
	{
		public string Text { get; set; } = string.Empty;
	}
}
