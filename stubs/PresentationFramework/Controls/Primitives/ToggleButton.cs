// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls.Primitives
{
	public class ToggleButton : ButtonBase
	{
		public bool? IsChecked { get; set; } = false;
	}
}
