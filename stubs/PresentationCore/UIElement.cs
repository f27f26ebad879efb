// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

using System.Windows.Media;

namespace System.Windows
{
	public class UIElement : Visual
	{
		public Visibility Visibility { get; set; }

		public bool IsEnabled { get; set; } = true;
	}
}
