// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public enum TileMode
	{
		None = 0,
		FlipX = 1,
		FlipY = 2,
		FlipXY = 3,
		Tile = 4,
	}
}
