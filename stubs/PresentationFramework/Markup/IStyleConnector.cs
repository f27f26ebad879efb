// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Markup
{
	public interface IStyleConnector
	{
		void Connect(int connectionId, object target);
	}
}
