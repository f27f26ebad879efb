// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public sealed class SolidColorBrush : Brush
	{
		public SolidColorBrush()
		{
		}

		public SolidColorBrush(Color color)
		{
			Color = color;
		}

		public Color Color { get; set; }

		public override string ToString()
		{
			return Color.ToString();
		}
	}
}
