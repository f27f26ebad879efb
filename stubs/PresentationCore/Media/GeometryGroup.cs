// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public sealed class GeometryGroup : Geometry
	{
		public GeometryCollection Children { get; set; } = new GeometryCollection();
	}
}
