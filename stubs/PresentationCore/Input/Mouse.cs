// A stand-in for WPF's PresentationCore under Mono (see the project file): the mouse, as far as its cursor.

namespace System.Windows.Input
{
	public static class Mouse
	{
		/// <summary>The cursor shown over the whole application (null: each element's own).</summary>
		public static Cursor OverrideCursor { get; set; }
	}
}
