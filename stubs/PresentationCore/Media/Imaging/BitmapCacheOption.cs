// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Media.Imaging
{
	public enum BitmapCacheOption
	{
		Default = 0,
		OnDemand = 0,
		OnLoad = 1,
		None = 2
	}
}
