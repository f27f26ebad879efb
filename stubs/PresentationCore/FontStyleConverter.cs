// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

using System.ComponentModel;
using System.Globalization;

namespace System.Windows
{
	public sealed class FontStyleConverter : TypeConverter
	{
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			return Names.Find(typeof(FontStyles), value);
		}
	}
}
