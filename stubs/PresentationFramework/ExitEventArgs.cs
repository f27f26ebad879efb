// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public class ExitEventArgs : EventArgs
	{
		internal ExitEventArgs(int exitCode)
		{
			ApplicationExitCode = exitCode;
		}

		public int ApplicationExitCode { get; set; }
	}
}
