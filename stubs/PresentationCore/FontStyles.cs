// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows
{
	public static class FontStyles
	{
		public static FontStyle Normal => new FontStyle("Normal");
	}
}
