// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public enum HorizontalAlignment
	{
		Left,
		Center,
		Right,
		Stretch
	}
}
