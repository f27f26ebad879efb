// A stand-in for WPF's PresentationCore under Mono (see the project file): an image, never drawn.

namespace System.Windows.Media
{
	public abstract class ImageSource : Freezable
	{
	}
}
