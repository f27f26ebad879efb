// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	/// <summary>
	/// The arguments of the program's start. WPF's Run takes them from the command line; here, where nothing runs the
	/// program's Main, the test that starts the application hands them in.
	/// </summary>
	public class StartupEventArgs : EventArgs
	{
		internal StartupEventArgs(string[] args)
		{
			Args = args;
		}

		public string[] Args { get; }
	}
}
