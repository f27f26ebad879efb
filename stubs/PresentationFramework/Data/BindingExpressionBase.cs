// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Data
{
	public abstract class BindingExpressionBase
	{
	}
}
