// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media
{
	public enum Stretch
	{
		None = 0,
		Fill = 1,
		Uniform = 2,
		UniformToFill = 3,
	}
}
