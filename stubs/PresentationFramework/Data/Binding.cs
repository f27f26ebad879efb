// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Data
{
	/// <summary>
	/// A binding to a property of the data context, by its path; nothing is drawn, so nothing reads it.
	/// </summary>
	public class Binding : BindingBase
	{
		public Binding(string path)
		{
			Path = path;
		}

		internal string Path { get; }
	}
}
