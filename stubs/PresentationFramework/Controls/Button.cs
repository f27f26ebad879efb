// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public class Button : Primitives.ButtonBase
	{
		public bool IsDefault { get; set; }

		public bool IsCancel { get; set; }
	}
}
