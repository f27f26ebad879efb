// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public abstract class TileBrush : Brush
	{
		public TileMode TileMode { get; set; }

		public Stretch Stretch { get; set; }

		public Rect Viewport { get; set; }

		public BrushMappingMode ViewportUnits { get; set; }
	}
}
