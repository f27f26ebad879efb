// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.ComponentModel;

namespace System.Windows
{
	public class SessionEndingCancelEventArgs : CancelEventArgs
	{
	}
}
