// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Interop
{
	/// <summary>The native side of a window: a window never shown has no handle; its owner's handle is kept.</summary>
	public sealed class WindowInteropHelper
	{
		private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, StrongBox> s_owners =
			new System.Runtime.CompilerServices.ConditionalWeakTable<Window, StrongBox>();

		private readonly Window m_window;

		public WindowInteropHelper(Window window)
		{
			m_window = window ?? throw new ArgumentNullException(nameof(window));
		}

		public IntPtr Handle => IntPtr.Zero;

		public IntPtr Owner
		{
			get { return s_owners.GetOrCreateValue(m_window).Value; }
			set { s_owners.GetOrCreateValue(m_window).Value = value; }
		}

		private sealed class StrongBox
		{
			public IntPtr Value;
		}
	}
}
