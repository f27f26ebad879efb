// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows
{
	public struct FontStyle
	{
		private readonly string m_name;

		internal FontStyle(string name)
		{
			m_name = name;
		}

		public override string ToString()
		{
			return m_name;
		}
	}
}
