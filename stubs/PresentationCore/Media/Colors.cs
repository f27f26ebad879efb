// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public static class Colors
	{
		public static Color Aqua => Color.FromArgb(0xff, 0x00, 0xff, 0xff);

		public static Color Aquamarine => Color.FromArgb(0xff, 0x7f, 0xff, 0xd4);

		public static Color Black => Color.FromArgb(0xff, 0x00, 0x00, 0x00);

		public static Color CornflowerBlue => Color.FromArgb(0xff, 0x64, 0x95, 0xed);

		public static Color DarkSeaGreen => Color.FromArgb(0xff, 0x8f, 0xbc, 0x8f);

		public static Color Fuchsia => Color.FromArgb(0xff, 0xff, 0x00, 0xff);

		public static Color Gold => Color.FromArgb(0xff, 0xff, 0xd7, 0x00);

		public static Color Gray => Color.FromArgb(0xff, 0x80, 0x80, 0x80);

		public static Color LightGray => Color.FromArgb(0xff, 0xd3, 0xd3, 0xd3);

		public static Color LightSeaGreen => Color.FromArgb(0xff, 0x20, 0xb2, 0xaa);

		public static Color LightSkyBlue => Color.FromArgb(0xff, 0x87, 0xce, 0xfa);

		public static Color Lime => Color.FromArgb(0xff, 0x00, 0xff, 0x00);

		public static Color MediumAquamarine => Color.FromArgb(0xff, 0x66, 0xcd, 0xaa);

		public static Color Moccasin => Color.FromArgb(0xff, 0xff, 0xe4, 0xb5);

		public static Color Olive => Color.FromArgb(0xff, 0x80, 0x80, 0x00);

		public static Color PaleVioletRed => Color.FromArgb(0xff, 0xdb, 0x70, 0x93);

		public static Color Peru => Color.FromArgb(0xff, 0xcd, 0x85, 0x3f);

		public static Color Pink => Color.FromArgb(0xff, 0xff, 0xc0, 0xcb);

		public static Color Plum => Color.FromArgb(0xff, 0xdd, 0xa0, 0xdd);

		public static Color Red => Color.FromArgb(0xff, 0xff, 0x00, 0x00);

		public static Color RoyalBlue => Color.FromArgb(0xff, 0x41, 0x69, 0xe1);

		public static Color SandyBrown => Color.FromArgb(0xff, 0xf4, 0xa4, 0x60);

		public static Color Sienna => Color.FromArgb(0xff, 0xa0, 0x52, 0x2d);

		public static Color Transparent => Color.FromArgb(0x00, 0xff, 0xff, 0xff);

		public static Color White => Color.FromArgb(0xff, 0xff, 0xff, 0xff);

		public static Color YellowGreen => Color.FromArgb(0xff, 0x9a, 0xcd, 0x32);
	}
}
