// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public static class Colors
	{
		public static Color Black => Color.FromArgb(0xff, 0x00, 0x00, 0x00);

		public static Color CornflowerBlue => Color.FromArgb(0xff, 0x64, 0x95, 0xed);

		public static Color Gray => Color.FromArgb(0xff, 0x80, 0x80, 0x80);

		public static Color LightGray => Color.FromArgb(0xff, 0xd3, 0xd3, 0xd3);

		public static Color Red => Color.FromArgb(0xff, 0xff, 0x00, 0x00);

		public static Color Transparent => Color.FromArgb(0x00, 0xff, 0xff, 0xff);

		public static Color White => Color.FromArgb(0xff, 0xff, 0xff, 0xff);
	}
}
