// A stand-in for WPF's PresentationCore under Mono (see the project file): an image, never drawn nor frozen.

namespace System.Windows.Media
{
	public abstract class ImageSource : Freezable
	{
		/// <summary>
		/// The freezing of Mono's Freezable (WindowsBase, which Mono supplies) is not implemented: its Freeze throws,
		/// but CanFreeze asks this. A stand-in image, never drawn, answers that it cannot be frozen, so a caller that
		/// freezes what can be frozen keeps it as it is.
		/// </summary>
		protected override bool FreezeCore(bool isChecking) => false;
	}
}
