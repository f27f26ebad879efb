// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows.Input
{
	public sealed class Cursor : IDisposable
	{
		private readonly string m_name;

		internal Cursor(string name)
		{
			m_name = name;
		}

		public void Dispose()
		{
		}

		public override string ToString() => m_name;
	}
}
