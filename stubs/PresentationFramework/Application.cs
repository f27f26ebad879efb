// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.Windows.Threading;

namespace System.Windows
{
	/// <summary>The application of the domain: the first one made is <see cref="Current"/>.</summary>
	public class Application : DispatcherObject
	{
		public Application()
		{
			if (Current == null)
				Current = this;
		}

		public static Application Current { get; private set; }

		public Window MainWindow { get; set; }

		public ShutdownMode ShutdownMode { get; set; }

		public event SessionEndingCancelEventHandler SessionEnding;

		public static void LoadComponent(object component, Uri resourceLocator)
		{
			// The compiled XAML of views is not read: nothing is drawn here.
		}
	}
}
