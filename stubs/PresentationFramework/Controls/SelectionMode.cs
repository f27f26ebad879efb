// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public enum SelectionMode
	{
		Single,
		Multiple,
		Extended
	}
}
