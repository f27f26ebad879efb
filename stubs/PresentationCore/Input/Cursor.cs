// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	public sealed class Cursor
	{
		internal Cursor(string name)
		{
			Name = name;
		}

		internal string Name { get; }

		public override string ToString() => Name;
	}
}
