// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

using System.ComponentModel;
using System.Globalization;

namespace System.Windows.Media
{
	public class FontFamilyConverter : TypeConverter
	{
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			return new FontFamily((string)value);
		}
	}
}
