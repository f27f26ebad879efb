// A stand-in for WPF's PresentationCore under Mono (see the project file): the system's cursors.

namespace System.Windows.Input
{
	public static class Cursors
	{
		public static Cursor Wait { get; } = new Cursor("Wait");
	}
}
