// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public sealed class GeometryDrawing : Drawing
	{
		public Pen Pen { get; set; }

		public Geometry Geometry { get; set; }
	}
}
