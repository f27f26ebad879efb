// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	[Flags]
	public enum FrameworkPropertyMetadataOptions
	{
		BindsTwoWayByDefault = 256
	}
}
