// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Windows.Threading;

namespace System.Windows
{
	public abstract class FrameworkTemplate : DispatcherObject
	{
	}
}
