// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore).

namespace System.Windows
{
	public enum ShutdownMode
	{
		OnLastWindowClose,
		OnMainWindowClose,
		OnExplicitShutdown
	}
}
