// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public class ProgressBar : Control
	{
		public bool IsIndeterminate { get; set; }
	}
}
