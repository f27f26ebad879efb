// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public static class Colors
	{
		public static Color Gray => Color.FromRgb(0x80, 0x80, 0x80);
	}
}
