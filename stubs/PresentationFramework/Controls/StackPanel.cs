// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public class StackPanel : Panel
	{
		public Orientation Orientation { get; set; } = Orientation.Vertical;
	}
}
