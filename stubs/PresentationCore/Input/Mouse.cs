// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	public static class Mouse
	{
		public static Cursor OverrideCursor { get; set; }
	}
}
