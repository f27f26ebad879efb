// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public sealed class Pen : DependencyObject
	{
		public Pen()
		{
		}

		public Pen(Brush brush, double thickness)
		{
			Brush = brush;
			Thickness = thickness;
		}

		public Brush Brush { get; set; }

		public double Thickness { get; set; }
	}
}
