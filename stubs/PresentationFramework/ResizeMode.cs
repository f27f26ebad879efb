// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public enum ResizeMode
	{
		NoResize,
		CanMinimize,
		CanResize,
		CanResizeWithGrip
	}
}
