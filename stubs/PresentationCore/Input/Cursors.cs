// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	public static class Cursors
	{
		public static Cursor Arrow { get; } = new Cursor("Arrow");

		public static Cursor Wait { get; } = new Cursor("Wait");
	}
}
