// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): what its XAML reader throws.

namespace System.Windows.Markup
{
	/// <summary>
	/// XAML that the reader cannot read, or whose objects it cannot make, as WPF's reader reports it.
	/// </summary>
	public class XamlParseException : SystemException
	{
		public XamlParseException(string message)
			: base(message)
		{
		}

		public XamlParseException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
